/*
 * Installs a transpiler on the mod's GetFeaturePermissionByHash(string, int). It rewrites the
 * first call or callvirt to string.ToLower() into a static call to LowerCached, which takes the
 * same string from the stack and returns its lowered form from a dictionary. _replaced counts
 * rewrites while Harmony.Patch runs the transpiler, and Apply reports success only when exactly
 * one rewrite was made.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValPerfPatcher;

/// <summary>
/// Server Devcommands' permission check lowercases its name argument on every call. Here
/// the first ToLower call in that check is replaced by a cached lookup of the lowered name.
/// </summary>
internal static class DevcommandsPermissionFix
{
    public const string TargetGuid = "server_devcommands";

    /// <summary>
    /// Maps each input to its lowered string; it is never cleared, so it holds one entry per
    /// distinct name seen.
    /// </summary>
    private static readonly Dictionary<string, string> Lower = new Dictionary<string, string>();
    private static int _replaced;

    public static string Apply(Harmony harmony)
    {
        System.Type manager = Plugin.ModType(TargetGuid, "ServerDevcommands.PermissionManager", true);
        System.Reflection.MethodInfo check = manager == null ? null
            : AccessTools.Method(manager, "GetFeaturePermissionByHash", new[] { typeof(string), typeof(int) });
        if (check == null) return "Server Devcommands' permission check has changed since this fix was written";
        // Reset before patching because the transpiler increments it during Harmony.Patch.
        _replaced = 0;
        harmony.Patch(check, transpiler: new HarmonyMethod(typeof(DevcommandsPermissionFix),
            nameof(Transpiler)));
        return _replaced == 1
            ? null
            : "Server Devcommands' permission check has changed since this fix was written";
    }

    /// <summary>String.ToLower with the result cached per input string.</summary>
    public static string LowerCached(string s)
    {
        // Null returns null instead of throwing, as calling ToLower on null would.
        if (s == null) return null;
        string lower;
        // ToLower uses the current culture, so the cached value keeps whichever culture was
        // current at the first lookup of that string.
        if (!Lower.TryGetValue(s, out lower)) { lower = s.ToLower(); Lower[s] = lower; }
        return lower;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        System.Reflection.MethodInfo toLower = AccessTools.Method(typeof(string), "ToLower", new System.Type[0]);
        System.Reflection.MethodInfo cached = AccessTools.Method(typeof(DevcommandsPermissionFix),
            nameof(LowerCached));
        bool done = false;
        foreach (CodeInstruction code in instructions)
        {
            // ToLower is an instance method, so its call may be emitted as call or callvirt; both
            // become a static call that consumes the same string argument.
            if (!done && (code.opcode == OpCodes.Callvirt || code.opcode == OpCodes.Call)
                && object.Equals(code.operand, toLower))
            {
                code.opcode = OpCodes.Call;
                code.operand = cached;
                // Only the first match is rewritten; any later ToLower calls stay as they are.
                done = true;
                _replaced++;
            }
            yield return code;
        }
    }
}
