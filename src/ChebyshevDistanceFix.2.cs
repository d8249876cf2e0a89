/*
 * Replaces Utils.ChebyshevDistance with a prefix that returns the largest of the per-axis absolute
 * differences. The patch goes in only when the method still has the expected float signature, its
 * unpatched IL still contains a newarr, and no transpiler owned by the Community Patch ID is
 * already applied to it.
 */
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// Utils.ChebyshevDistance allocates an array on every call. This replaces it
    /// with plain comparisons, unless Valheim Community Patch already transpiles it.
    /// </summary>
    internal static class ChebyshevDistanceFix
    {
        internal const string VcpGuid = "MidnightsFX.ValheimCommunityPatch";

        public static string Apply(Harmony harmony)
        {
            MethodInfo m = AccessTools.Method(typeof(Utils), nameof(Utils.ChebyshevDistance), new[] { typeof(Vector3), typeof(Vector3) });
            if (m == null || m.ReturnType != typeof(float))
            {
                return "Utils.ChebyshevDistance has changed since this fix was written";
            }
            if (!PatchProcessor.GetOriginalInstructions(m).Any(i => i.opcode == OpCodes.Newarr))
            {
                return "Utils.ChebyshevDistance no longer allocates; nothing to fix";
            }
            Patches info = Harmony.GetPatchInfo(m);
            if (info != null && info.Transpilers.Any(p => p.owner == VcpGuid))
            {
                return "already done by Valheim Community Patch";
            }
            // Priority.First places this prefix ahead of the method's other prefixes; returning
            // false skips the original body.
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(ChebyshevDistanceFix), nameof(Prefix)) { priority = Priority.First });
            return null;
        }

        /// <summary>
        /// For example, a = (1, 2, 3) and b = (4, -3, 3) give differences 3, 5 and 0, so the result
        /// is 5.
        /// </summary>
        private static bool Prefix(Vector3 a, Vector3 b, ref float __result)
        {
            float dx = Mathf.Abs(a.x - b.x);
            float dy = Mathf.Abs(a.y - b.y);
            float dz = Mathf.Abs(a.z - b.z);
            if (dy > dx)
            {
                dx = dy;
            }
            if (dz > dx)
            {
                dx = dz;
            }
            __result = dx;
            return false;
        }
    }
}
