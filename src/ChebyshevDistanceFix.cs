/*
 * Replaces Utils.ChebyshevDistance with a prefix that returns the largest absolute axis difference
 * and skips the original body. Apply returns a reason string instead of patching when the
 * signature differs, the IL has no newarr, or the ValheimCommunityPatch transpiler is already
 * present; null means patched.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// Utils.ChebyshevDistance allocates an array on every call. It is replaced with the same calculation
    /// without the allocation, unless ValheimCommunityPatch already rewrites the method.
    /// </summary>
    internal static class ChebyshevDistanceFix
    {
        public static string Apply(Harmony harmony)
        {
            var method = AccessTools.Method(
                typeof(Utils),
                nameof(Utils.ChebyshevDistance),
                new[] { typeof(Vector3), typeof(Vector3) });
            if (method == null || method.ReturnType != typeof(float)) return "Utils.ChebyshevDistance has changed since this fix was written";
            // Scans the unpatched IL for any array creation; without one the method is left alone.
            if (!PatchProcessor.GetOriginalInstructions(method).Any(i => i.opcode == OpCodes.Newarr)) return "Utils.ChebyshevDistance no longer allocates; nothing to fix";

            var existing = Harmony.GetPatchInfo(method);
            // Only a transpiler owned by that id counts.
            if (existing != null && existing.Transpilers.Any(p => p.owner == VcpGuid))
                return "already done by ValheimCommunityPatch " + Plugin.VersionOf(VcpGuid)
                    + " (same result; it rewrites the method itself, a little cheaper)";

            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(ChebyshevDistanceFix), nameof(Prefix)) { priority = Priority.First });
            return null;
        }

        internal const string VcpGuid = "MidnightsFX.ValheimCommunityPatch";

        // The largest of the three axis distances.
        static bool Prefix(Vector3 a, Vector3 b, ref float __result)
        {
            // E.g. a=(0,0,0), b=(3,-5,1) gives 3, 5 and 1, so 5 is returned.
            var dx = Mathf.Abs(a.x - b.x);
            var dy = Mathf.Abs(a.y - b.y);
            var dz = Mathf.Abs(a.z - b.z);
            if (dy > dx) dx = dy;
            if (dz > dx) dx = dz;
            __result = dx;
            return false;
        }
    }
}
