/*
 * Keeps two of AzuExtendedPlayerInventory's static vanity caches from growing without end. Apply
 * finds the ForItem and GetOrAdd lookups and the _byShared dictionary on each of their types, and
 * adds a prefix to each lookup only when all four are found. Each prefix checks only its own
 * captured dictionary before its lookup runs, so one oversized table never empties the other.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace ValPerfPatcher
{
    // AzuExtendedPlayerInventory's vanity lookups (CustomSlotVanity.ForItem and
    // WeaponVanity.GetOrAdd) keep their entries in static _byShared dictionaries
    // keyed by ItemData.SharedData, which are never emptied.
    //
    // A prefix on each lookup clears its dictionary once it holds more than
    // 2048 entries, so the tables stay bounded.
    internal static class AzuEpiVanityCacheFix
    {
        private const string Ns = "AzuEPI.Game.Panels.Vanity.";
        private const int MaxEntries = 2048;

        /// <summary>
        /// Set by Apply before either prefix is patched in, so the prefixes read them without a
        /// null check.
        /// </summary>
        private static IDictionary _custom, _weapon;

        public static string Apply(HarmonyLib.Harmony harmony)
        {
            var custom = Plugin.ModType("Azumatt.AzuExtendedPlayerInventory", Ns + "CustomSlotVanity");
            var weapon = Plugin.ModType("Azumatt.AzuExtendedPlayerInventory", Ns + "WeaponVanity");
            var forItem = custom == null ? null : AccessTools.DeclaredMethod(custom, "ForItem", new[] { typeof(ItemDrop.ItemData) });
            var getOrAdd = weapon == null ? null : AccessTools.DeclaredMethod(weapon, "GetOrAdd", new[] { typeof(ItemDrop.ItemData.SharedData) });
            _custom = Table(custom);
            _weapon = Table(weapon);
            if (forItem == null || getOrAdd == null || _custom == null || _weapon == null)
                return "AzuExtendedPlayerInventory's vanity lookups have changed since this fix was written";

            harmony.Patch(forItem, new HarmonyMethod(typeof(AzuEpiVanityCacheFix), nameof(CustomPrefix)));
            harmony.Patch(getOrAdd, new HarmonyMethod(typeof(AzuEpiVanityCacheFix), nameof(WeaponPrefix)));
            return null;
        }

        /// <summary>
        /// Returns null, which makes Apply refuse, unless the field is static, generic with
        /// SharedData as its first type argument, and holds an object implementing IDictionary.
        /// </summary>
        private static IDictionary Table(Type type)
        {
            var field = type == null ? null : AccessTools.DeclaredField(type, "_byShared");
            return field != null && field.IsStatic &&
                   field.FieldType.IsGenericType && field.FieldType.GetGenericArguments()[0] == typeof(ItemDrop.ItemData.SharedData)
                ? field.GetValue(null) as IDictionary
                : null;
        }

        /// <summary>
        /// Runs before ForItem. At 2049 entries the table is emptied and the lookup then refills it
        /// from nothing; at exactly 2048 it is left alone.
        /// </summary>
        private static void CustomPrefix()
        {
            if (_custom.Count > MaxEntries) _custom.Clear();
        }

        private static void WeaponPrefix()
        {
            if (_weapon.Count > MaxEntries) _weapon.Clear();
        }
    }
}
