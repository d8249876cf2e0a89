using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // On ice, when nothing is pressed the game's own sliding code changes the way the
    // character is facing: UpdateWalking of a standing character turns it to face the
    // slide - a vector with nothing in it, on flat ice - and
    // Quaternion.LookRotation of a zero vector writes an error into the log every time,
    // for as long as the character stands on the ice with nothing pressed.
    // One call in UpdateWalking is where the error comes from.
    internal static class SlideStandStillFix
    {
        /// <summary>
        /// The overload taking one Vector3, which is the only one Apply counts and the Transpiler
        /// replaces.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LookRotation
            = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.LookRotation), new[] { typeof(Vector3) });

        // below this the slide is taken as none
        private const float MinSlideSqr = 0.000001f;

        private static BepInEx.Logging.ManualLogSource _log;

        // null when applied; otherwise the reason
        public static string Apply(Harmony harmony, BepInEx.Logging.ManualLogSource log)
        {
            _log = log;
            var method = AccessTools.DeclaredMethod(typeof(Character), "UpdateWalking", new[] { typeof(float) });
            if (method == null || LookRotation == null)
                return "the game's walking code has changed since this fix was written";
            var code = PatchProcessor.GetOriginalInstructions(method);
            // There must be exactly one call, otherwise it is unclear which one to replace. A read
            // of m_slipperySpeed confirms the sliding code is present.
            if (code.Count(IsLookRotation) != 1
                || !code.Any(i => i.operand is System.Reflection.FieldInfo f && f.Name == "m_slipperySpeed"))
                return "the game's sliding code has changed since this fix was written";
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(SlideStandStillFix), nameof(Transpiler)));
            return null;
        }

        private static bool IsLookRotation(CodeInstruction i)
        {
            if (i.opcode != OpCodes.Call && i.opcode != OpCodes.Callvirt) return false;
            return i.operand is System.Reflection.MethodInfo m && m == LookRotation;
        }

        // The turn is to the direction of the slide: where there is none, the character
        // keeps the way it is facing.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // Checked again here, because another mod's transpiler may already have run.
            if (code.Count(IsLookRotation) != 1)
            {
                _log?.LogWarning("Base game: no log flood when standing still on ice: another mod has changed the same walking code, so it is left as it is.");
                return code;
            }
            var spot = code.FindIndex(IsLookRotation);
            // the label of this point has to stay on the new code, so that a branch that
            // jumps here still comes to the turn
            var first = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[spot]);
            // Before: the slide vector is on the stack, then LookRotation is called. After: this
            // (the Character) is pushed as well, and SlideRotation(slide, character) takes both,
            // in that order.
            code[spot] = new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(SlideStandStillFix), nameof(SlideRotation)));
            code.Insert(spot, first);
            return code;
        }

        private static Quaternion SlideRotation(Vector3 slide, Character character)
        {
            // A null character still goes to LookRotation.
            return slide.sqrMagnitude < MinSlideSqr && character != null
                ? character.transform.rotation
                : Quaternion.LookRotation(slide);
        }
    }
}
