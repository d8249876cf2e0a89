/*
 * Empties BetterMap's VehicleTracker dictionaries _tracked and _wanted after every Game.Start, so
 * records from one world don't carry into the next. Apply reads both static fields once and
 * requires each to hold an IDictionary, with _tracked keyed by ZDOID. It patches Game.Start only
 * after that, so the postfix never sees null tables.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace ValPerfPatcher
{
    // BetterMap's vehicle tracker keeps its records in static dictionaries, so
    // they survive from one world to the next. They are cleared after each
    // Game.Start.
    internal static class BetterMapVehicleResetFix
    {
        private static IDictionary _tracked, _wanted;

        public static string Apply(HarmonyLib.Harmony harmony)
        {
            var tracker = Plugin.ModType(BetterMapLocationPinsFix.TargetGuid, "BetterMap.Scripts.Vehicles.VehicleTracker");
            var tracked = tracker == null ? null : AccessTools.DeclaredField(tracker, "_tracked");
            var wanted = tracker == null ? null : AccessTools.DeclaredField(tracker, "_wanted");

            // Only _tracked has its key type checked; _wanted just has to hold a non-null
            // IDictionary.
            if (tracked == null || wanted == null || !tracked.IsStatic || !wanted.IsStatic ||
                !(tracked.GetValue(null) is IDictionary table) || !(wanted.GetValue(null) is IDictionary names) ||
                tracked.FieldType.GetGenericArguments().Length != 2 || tracked.FieldType.GetGenericArguments()[0] != typeof(ZDOID))
            {
                return "BetterMap's boat tracker has changed since this fix was written";
            }

            var start = AccessTools.DeclaredMethod(typeof(Game), nameof(Game.Start), Type.EmptyTypes);
            if (start == null) return "the game's world start has changed since this fix was written";

            _tracked = table;
            _wanted = names;
            harmony.Patch(start, postfix: new HarmonyMethod(typeof(BetterMapVehicleResetFix), nameof(Postfix)));
            return null;
        }

        /// <summary>
        /// Clears both tables once per Game.Start, after the original method has run.
        /// </summary>
        private static void Postfix()
        {
            _tracked.Clear();
            _wanted.Clear();
        }
    }
}
