/*
 * Rewrites up to four of Adventure Backpacks' container prefixes so their name test calls IsProxy,
 * which caches each answer by instance id. Apply runs Transpiler on one prefix at a time and
 * compares the _replaced counter before and after to learn whether that prefix was rewritten,
 * removing the transpiler again where it was not. Every rewritten prefix shares the one cache,
 * which a Game.Shutdown postfix empties; that postfix is added only once at least one prefix has
 * been rewritten.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // Adventure Backpacks' container patches ask whether an object's name
    // starts with its proxy's name. This replaces that test with one that
    // remembers the answer per object, so the answer is unchanged.
    internal static class AdventureBackpacksProxyFix
    {
        /// <summary>
        /// Also used by AdventureBackpacksItemCheckFix to look up the same mod.
        /// </summary>
        public const string TargetGuid = "vapok.mods.adventurebackpacks";

        private const string Outer = "AdventureBackpacks.Patches.ContainerPatches";

        private const string ProxyName = "AB_BackpackProxy";

        /// <summary>
        /// Nested classes of Outer whose Prefix is rewritten; a name the mod lacks, or whose Prefix
        /// does not return bool, is skipped and not counted in total.
        /// </summary>
        private static readonly string[] Patches =
        {
            "ZNetViewIsOwnerPatch",
            "ZNetViewInvokeRpcPatch",
            "ZNetViewInvokeRpcWithTargetPatch",
            "ZNetViewAwakePatch",
        };

        // Per game object, by its instance id.
        private static readonly Dictionary<int, bool> Cache = new Dictionary<int, bool>();

        /// <summary>
        /// Raised only by Transpiler on a successful rewrite, and read by Apply around each Patch
        /// call.
        /// </summary>
        private static int _replaced;

        public static string Apply(Harmony harmony)
        {
            var outer = Plugin.ModType(TargetGuid, Outer, true);

            if (outer == null)
            {
                return "Adventure Backpacks' container patches were not found";
            }

            // done counts rewritten prefixes and total counts prefixes found; for example, four
            // found and three rewritten yields "only 3 of 4 checks matched".
            int done = 0;
            int total = 0;

            foreach (string name in Patches)
            {
                var inner = AccessTools.Inner(outer, name);
                var prefix = inner == null ? null : AccessTools.Method(inner, "Prefix");

                if (prefix == null || prefix.ReturnType != typeof(bool))
                {
                    continue;
                }

                total++;

                int before = _replaced;
                harmony.Patch(prefix, transpiler: new HarmonyMethod(typeof(AdventureBackpacksProxyFix), nameof(Transpiler)));

                if (_replaced == before + 1)
                {
                    done++;
                    continue;
                }

                // Nothing was replaced in this patch, so it is left as it was.
                harmony.Unpatch(prefix, HarmonyPatchType.Transpiler, harmony.Id);
            }

            // With nothing rewritten, no Shutdown postfix is added and IsProxy is never called.
            if (done == 0)
            {
                return "Adventure Backpacks' backpack check has changed since this fix was written";
            }

            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
                postfix: new HarmonyMethod(typeof(AdventureBackpacksProxyFix), nameof(Clear)));

            return done == total
                ? null
                : $"only {done} of {total} checks matched; the rest are left as they were";
        }

        /// <summary>
        /// Called by the rewritten prefixes in place of go.name.StartsWith; go must not be null
        /// because GetInstanceID is called on it, and an object renamed after its first lookup
        /// keeps the answer it first got.
        /// </summary>
        public static bool IsProxy(GameObject go)
        {
            int id = go.GetInstanceID();

            // Once the cache passes 200000 entries it is dropped whole, and answers are then
            // worked out again as objects are asked about.
            if (!Cache.TryGetValue(id, out bool result))
            {
                // Kept bounded.
                if (Cache.Count > 200000) Cache.Clear();
                result = go.name.StartsWith(ProxyName, StringComparison.Ordinal);
                Cache[id] = result;
            }

            return result;
        }

        private static void Clear() => Cache.Clear();

        // Looks for get_name, ldstr "AB_BackpackProxy", StartsWith(string).
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getName = AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name");
            var startsWith = AccessTools.Method(typeof(string), nameof(string.StartsWith),
                new[] { typeof(string) });
            var isProxy = AccessTools.Method(typeof(AdventureBackpacksProxyFix), nameof(IsProxy));
            // Copied to a list so the scan can look two instructions ahead and the match can be
            // cut out in place.
            var code = new List<CodeInstruction>(instructions);

            // Only where this pattern occurs exactly once and with no jump into
            // its middle.
            int at = -1;
            int found = 0;

            // i + 2 < Count keeps the three-instruction window inside the list.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                // Each of the two calls may be emitted as either Call or Callvirt, so both are
                // accepted.
                if ((code[i].opcode == OpCodes.Callvirt || code[i].opcode == OpCodes.Call) &&
                    Equals(code[i].operand, getName) &&
                    code[i + 1].opcode == OpCodes.Ldstr &&
                    (string)code[i + 1].operand == ProxyName &&
                    (code[i + 2].opcode == OpCodes.Callvirt || code[i + 2].opcode == OpCodes.Call) &&
                    Equals(code[i + 2].operand, startsWith))
                {
                    at = i;
                    found++;
                }
            }

            // found != 1 is tested first, so code[at + 1] is never read while at is still -1; a
            // label on either of the later two instructions marks a jump target that removing them
            // would lose.
            if (found != 1 || code[at + 1].labels.Count > 0 || code[at + 2].labels.Count > 0)
            {
                return code;
            }

            // The three instructions become one call to IsProxy, which keeps
            // the first instruction's labels.
            code[at].opcode = OpCodes.Call;
            code[at].operand = isProxy;
            code.RemoveRange(at + 1, 2);
            _replaced++;

            return code;
        }
    }
}
