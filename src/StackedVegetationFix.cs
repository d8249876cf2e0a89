using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfPatcher
{
    /// <summary>
    /// A mod plant entry with groups of more than one plant but no group radius places the
    /// whole group on one spot. Its group size is set to 1, so each group becomes one plant.
    /// </summary>
    internal static class StackedVegetationFix
    {
        // The entries this changed, so the cleanup also removes their stacks already in the world.
        internal static readonly HashSet<ZoneSystem.ZoneVegetation> Changed = new HashSet<ZoneSystem.ZoneVegetation>();

        private static ManualLogSource _log;
        /// <summary>
        /// -1 never matches a real count, so the first call always checks the list.
        /// </summary>
        private static int _checkedCount = -1;
        private static ZoneSystem _checked;

        /// <summary>
        /// Null on success, else why the game's plant code is unrecognised.
        /// </summary>
        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            MethodInfo place = AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
            if (place == null
                || AccessTools.Field(typeof(ZoneSystem), "m_vegetation") == null
                || AccessTools.Field(typeof(ZoneSystem.ZoneVegetation), "m_groupRadius") == null)
            {
                return "ZoneSystem's vegetation code has changed since this fix was written";
            }
            // First, before any other plant fix changes what belongs to the game's own entries.
            harmony.Patch(place, prefix: new HarmonyMethod(
                typeof(StackedVegetationFix), nameof(Prefix)) { priority = Priority.First });
            return null;
        }

        // Re-checked whenever the list (or the world) changes; checked before each area is
        // placed, so entries added mid-session still apply to the areas built after.
        private static void Prefix(ZoneSystem __instance)
        {
            List<ZoneSystem.ZoneVegetation> list = __instance.m_vegetation;
            // Only a change of instance or of list length triggers a re-check.
            if (list == null || (__instance == _checked && list.Count == _checkedCount))
                return;
            _checked = __instance;
            _checkedCount = list.Count;

            HashSet<ZoneSystem.ZoneVegetation> game = GameVegetation();
            var names = new List<string>();
            foreach (ZoneSystem.ZoneVegetation veg in list)
            {
                // Single plants, spread-out groups and the game's own entries are never changed.
                if (veg == null || veg.m_groupSizeMax <= 1
                    || veg.m_groupRadius > 0f
                    || game.Contains(veg))
                {
                    continue;
                }
                // Kept because, once the size is 1, the group-size test no longer marks this entry
                // for the cleanup.
                Changed.Add(veg);
                veg.m_groupSizeMax = 1;
                // The minimum is lowered too so it never exceeds the maximum: min 3, max 5 becomes
                // min 1, max 1.
                if (veg.m_groupSizeMin > 1)
                    veg.m_groupSizeMin = 1;
                // Entries with no prefab are listed by m_name.
                names.Add(veg.m_prefab != null ? veg.m_prefab.name : veg.m_name);
            }
            if (names.Count > 0)
            {
                _log.LogInfo(
                    $"Vegetation: {names.Count} mod entries placed groups on one spot; now one per group: " +
                    string.Join(", ", names));
            }
        }

        // Everything the vanilla game places itself: its locations' plants and the base
        // biomes' own additions.
        internal static HashSet<ZoneSystem.ZoneVegetation> GameVegetation()
        {
            // Built fresh on every call; the patch and the cleanup both use it to skip the game's
            // entries.
            var game = new HashSet<ZoneSystem.ZoneVegetation>();
            foreach (LocationList list in LocationList.GetAllLocationLists())
            {
                if (list != null && list.m_vegetation != null)
                    game.UnionWith(list.m_vegetation);
            }
            foreach (AltBiome alt in AltBiomeList.m_altBiomes)
            {
                if (alt != null && alt.m_addVegetation != null)
                    game.UnionWith(alt.m_addVegetation);
            }
            return game;
        }
    }
}
