using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfPatcher
{
    // BetterMap names location pins from a postfix on Minimap.UpdateLocationPins,
    // which runs every frame. The game's own location refresh resets its timer to
    // 5 s each time it runs, so BetterMap's naming is only let through when that
    // timer shows the periodic refresh has just happened.
    internal static class BetterMapLocationPinsFix
    {
        public const string TargetGuid = "xtav1m.BetterMap";
        /// <summary>
        /// Must equal the constant in the game's reset. HasTimerReset checks this before anything
        /// is patched.
        /// </summary>
        private const float GameInterval = 5f;

        private static AccessTools.FieldRef<Minimap, float> _timer;

        public static string Apply(HarmonyLib.Harmony harmony)
        {
            var named = Plugin.ModType(TargetGuid, "BetterMap.Scripts.Pins.NamedPinPatches");
            var original = named == null ? null : AccessTools.DeclaredMethod(named, "Minimap_UpdateLocationPins_Postfix", Type.EmptyTypes);

            var pinsType = Plugin.ModType(TargetGuid, "BetterMap.Scripts.Pins.NamedPins");
            var nameRunsHere = pinsType != null && AccessTools.DeclaredMethod(pinsType, "NameLocationPins", Type.EmptyTypes) != null;

            var timer = AccessTools.DeclaredField(typeof(Minimap), "m_updateLocationsTimer");
            var update = AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.UpdateLocationPins), new[] { typeof(float) });

            if (original == null || !original.IsStatic || original.ReturnType != typeof(void) || pinsType == null || !nameRunsHere)
                return "BetterMap's trader pin naming has changed since this fix was written";
            if (timer == null || timer.FieldType != typeof(float) || update == null)
                return "the game's location pin update has changed since this fix was written";
            // Prefix compares the timer against GameInterval, so a different reset value would let
            // the naming through on the wrong frames.
            if (!HasTimerReset(update))
                return "the game's location pin update no longer resets its timer to 5 seconds";

            _timer = AccessTools.FieldRefAccess<Minimap, float>(timer);

            harmony.Patch(original, prefix: new HarmonyMethod(typeof(BetterMapLocationPinsFix), nameof(Prefix)));
            return null;
        }

        // The game's update must still contain `m_updateLocationsTimer = 5f`.
        private static bool HasTimerReset(MethodInfo update)
        {
            List<CodeInstruction> code;
            // Failing to read the body counts as the reset not being found.
            try { code = PatchProcessor.GetOriginalInstructions(update); } catch { return false; }
            for (var i = 0; i + 1 < code.Count; i++)
            {
                // Looks for a load of 5f stored straight into m_updateLocationsTimer.
                if (code[i].opcode != OpCodes.Ldc_R4 || !(code[i].operand is float seconds) || seconds != GameInterval) continue;
                if (code[i + 1].opcode == OpCodes.Stfld && code[i + 1].operand is FieldInfo field && field.Name == "m_updateLocationsTimer") return true;
            }
            return false;
        }

        // BetterMap's naming runs only when the game's periodic refresh has just reset the timer.
        private static bool Prefix()
        {
            var map = Minimap.instance;
            // Returning false skips BetterMap's postfix for that frame. When there is no minimap,
            // the naming is not held back.
            return map == null || _timer(map) >= GameInterval;
        }
    }
}
