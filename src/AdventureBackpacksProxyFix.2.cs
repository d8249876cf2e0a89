/*
 * Rewrites the proxy-name test in four of Adventure Backpacks' container prefixes so that it calls
 * IsProxy, which caches the answer for each object. Apply runs the transpiler on each prefix it
 * finds. A run counts as a success only when it raised _replaced by exactly one; otherwise Apply
 * removes that transpiler again. Apply returns a failure reason when nothing matched, a
 * partial-match message when only some matched, and null when every prefix found was rewritten.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

internal static class AdventureBackpacksProxyFix
{
    public const string TargetGuid = "vapok.mods.adventurebackpacks";
    private const string Outer = "AdventureBackpacks.Patches.ContainerPatches";
    private const string ProxyName = "AB_BackpackProxy";

    /// <summary>
    /// Keyed by Unity instance ID. An answer stays fixed for its ID until the cache is cleared,
    /// either at shutdown or once it grows past 200000 entries.
    /// </summary>
    private static readonly Dictionary<int, bool> Cache = new();
    private static readonly string[] Patches =
    {
        "ZNetViewIsOwnerPatch",
        "ZNetViewInvokeRpcPatch",
        "ZNetViewInvokeRpcWithTargetPatch",
        "ZNetViewAwakePatch",
    };

    /// <summary>
    /// Transpiler raises this on each rewrite. Apply compares it before and after each Patch call,
    /// because the transpiler runs during that call.
    /// </summary>
    private static int _replaced;

    /// <summary>Patches the checks and returns null, or the reason it didn't.</summary>
    public static string Apply(Harmony harmony)
    {
        Type outer = Plugin.ModType(TargetGuid, Outer);
        if (outer is null)
        {
            return "Adventure Backpacks' container patches were not found";
        }

        var testsReplaced = 0;
        var testsFound = 0;
        foreach (var name in Patches)
        {
            Type inner = AccessTools.Inner(outer, name);
            MethodInfo prefix = inner is null ? null : AccessTools.Method(inner, "Prefix");
            // A prefix that is missing or doesn't return bool is skipped and not counted as found.
            if (prefix == null || prefix.ReturnType != typeof(bool))
            {
                continue;
            }

            testsFound++;
            var before = _replaced;

            harmony.Patch(prefix,
                transpiler: new HarmonyMethod(typeof(AdventureBackpacksProxyFix), nameof(Transpiler)));

            if (_replaced == before + 1)
            {
                testsReplaced++;
            }
            else
            {
                // Removes only this Harmony instance's transpiler from a prefix that didn't match,
                // leaving that prefix as it was.
                harmony.Unpatch(prefix, HarmonyPatchType.Transpiler, harmony.Id);
            }
        }

        // When nothing was rewritten, the shutdown cache clear is not patched either.
        if (testsReplaced == 0)
        {
            return "Adventure Backpacks' backpack check has changed since this fix was written";
        }

        harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
            postfix: new HarmonyMethod(typeof(AdventureBackpacksProxyFix), nameof(Clear)));

        return testsReplaced == testsFound
            ? null
            : $"only {testsReplaced} of {testsFound} checks matched; the rest are left as they were";
    }

    /// <summary>Whether this object's name marks it as a backpack proxy.</summary>
    public static bool IsProxy(GameObject go)
    {
        var id = go.GetInstanceID();
        // Clears only when the ID is new and the cache already holds more than 200000 entries, so
        // the whole cache is dropped just before the next insert.
        if (!Cache.TryGetValue(id, out var answer) && Cache.Count > 200000)
        {
            Cache.Clear();
        }

        // Uses ordinal comparison. For example, an object named AB_BackpackProxy(Clone) gives
        // true, and that answer is stored for its ID.
        return Cache.TryGetValue(id, out answer) ? answer : Cache[id] = go.name.StartsWith(ProxyName, StringComparison.Ordinal);
    }

    private static void Clear() => Cache.Clear();

    /// <returns>The code with the check's proxy-name test replaced by IsProxy.</returns>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var nameProperty = AccessTools.PropertyGetter(typeof(UnityEngine.Object), nameof(UnityEngine.Object.name));
        var startsWith = AccessTools.Method(typeof(string), nameof(string.StartsWith), new[] { typeof(string) });
        var isProxy = AccessTools.Method(typeof(AdventureBackpacksProxyFix), nameof(IsProxy));

        var code = new List<CodeInstruction>(instructions);

        var index = -1;
        var found = 0;
        // Stops two short of the end so that i + 1 and i + 2 stay in range, and keeps scanning
        // after a hit so every match is counted.
        for (var i = 0; i + 2 < code.Count; i++)
        {
            var read = code[i];
            if (read.opcode == OpCodes.Callvirt || read.opcode == OpCodes.Call)
            {
                if (Equals(read.operand, nameProperty) && code[i + 1].opcode == OpCodes.Ldstr
                    && (string)code[i + 1].operand == ProxyName
                    && (code[i + 2].opcode == OpCodes.Callvirt || code[i + 2].opcode == OpCodes.Call)
                    && Equals(code[i + 2].operand, startsWith))
                {
                    index = i;
                    found++;
                }
            }
        }

        // Rewrites only when there is exactly one match; found is tested first, so an index of -1
        // is never used. Labels on the two instructions to be removed would leave branches with no
        // target, so such code is returned unchanged.
        if (found != 1 || code[index + 1].labels.Count > 0 || code[index + 2].labels.Count > 0)
        {
            return code;
        }

        // IsProxy takes the object and leaves a bool, which matches the combined stack effect of
        // the name read, the string load and StartsWith.
        code[index].opcode = OpCodes.Call;
        code[index].operand = isProxy;

        // The read's own labels stay on the call, so branches that landed on it are untouched.
        code.RemoveRange(index + 1, 2);

        // Counted only after a rewrite, because Apply uses this count to decide whether to keep
        // the transpiler.
        _replaced++;
        return code;
    }
}
