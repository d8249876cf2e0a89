using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValPerfPatcher
{
    // Mod vegetation entries that ask for a group size above one but give
    // no group radius place the whole group on one spot. Before zones get
    // their vegetation, such entries (not the game's own) are set to one
    // instance per spot.
    internal static class StackedVegetationFix
    {
        // Entries this fix changed back to one instance, for the cleanup's
        // known-prefab list.
        internal static readonly HashSet<ZoneSystem.ZoneVegetation> Changed =
            new HashSet<ZoneSystem.ZoneVegetation>();

        private static ManualLogSource _log;
        /// <summary>
        /// The zone system and list length last checked; -1 forces the first check.
        /// </summary>
        private static ZoneSystem _checked;
        private static int _checkedCount = -1;

        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            MethodInfo place = AccessTools.Method(typeof(ZoneSystem),
                "PlaceVegetation", (Type[])null);
            if (place == null ||
                AccessTools.Field(typeof(ZoneSystem), "m_vegetation") == null ||
                AccessTools.Field(typeof(ZoneSystem.ZoneVegetation), "m_groupRadius") == null)
                return "ZoneSystem's vegetation code has changed since this fix was written";

            harmony.Patch(place,
                prefix: new HarmonyMethod(typeof(StackedVegetationFix), nameof(Prefix))
                    { priority = Priority.First });
            return null;
        }

        // Runs before the game places a zone's vegetation. The list is
        // checked again only when the zone system or the list's length
        // changes.
        private static void Prefix(ZoneSystem __instance)
        {
            List<ZoneSystem.ZoneVegetation> all = __instance.m_vegetation;
            // A length check only: an entry replaced in place at the same count is not seen again.
            if (all == null || (__instance == _checked && all.Count == _checkedCount)) return;
            _checked = __instance;
            _checkedCount = all.Count;

            HashSet<ZoneSystem.ZoneVegetation> vanilla = GameVegetation();
            List<string> changed = new List<string>();
            foreach (ZoneSystem.ZoneVegetation v in all)
            {
                // Entries with a group radius make real groups and are left
                // alone, as is the game's own vegetation.
                if (v == null || v.m_groupSizeMax <= 1 || v.m_groupRadius > 0f || vanilla.Contains(v)) continue;
                Changed.Add(v);
                v.m_groupSizeMax = 1;
                // Min is clamped as well, so min never exceeds max.
                if (v.m_groupSizeMin > 1) v.m_groupSizeMin = 1;
                changed.Add(v.m_prefab != null ? v.m_prefab.name : v.m_name);
            }
            if (changed.Count > 0)
                _log.LogInfo("Vegetation: " + changed.Count + " mod entries placed groups on one spot; now " +
                             "one per group: " + string.Join(", ", changed));
        }

        // The game's own vegetation content: every location list's
        // vegetation, plus every alternative biome's added vegetation.
        // References only; nothing is changed here.
        internal static HashSet<ZoneSystem.ZoneVegetation> GameVegetation()
        {
            HashSet<ZoneSystem.ZoneVegetation> game = new HashSet<ZoneSystem.ZoneVegetation>();
            // Vanilla entries are recognised by reference, so a mod copy of a game entry still
            // counts as a mod entry.
            foreach (LocationList list in LocationList.GetAllLocationLists())
                if (list != null && list.m_vegetation != null) game.UnionWith(list.m_vegetation);
            foreach (AltBiome b in AltBiomeList.m_altBiomes)
                if (b != null && b.m_addVegetation != null) game.UnionWith(b.m_addVegetation);
            return game;
        }
    }
}
