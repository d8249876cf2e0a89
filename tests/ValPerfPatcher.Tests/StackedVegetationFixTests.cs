/*
 * Checks the vegetation change that ZoneSystem.PlaceVegetation makes while placing an area. Mod
 * entries that put whole groups on one spot (radius 0, more than one plant per group) are turned
 * into one plant per group. Entry builds a ZoneVegetation with a new prefab object. Place runs
 * PlaceVegetation for one area with a fresh ZDOMan and counts the placed ZDOs by prefab hash. The
 * tests compare those counts, the changed group sizes, StackedVegetationFix.Changed and the log.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ZoneVegetation = ZoneSystem.ZoneVegetation;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class StackedVegetationFixTests
    {
        readonly Game _game;

        public StackedVegetationFixTests(Game game) => _game = game;

        /// <summary>
        /// A null prefab gives an entry with no prefab object and a null name, so callers set
        /// m_name themselves.
        /// </summary>
        static ZoneVegetation Entry(string prefab, int min, int max, float radius) => new ZoneVegetation
        {
            m_name = prefab, m_prefab = prefab == null ? null : new GameObject(prefab), m_groupSizeMin = min, m_groupSizeMax = max, m_groupRadius = radius,
        };

        // Places one area with these entries; returns how many plants each prefab got and the log lines.
        (Dictionary<int, int>, string) Place(ZoneSystem zones)
        {
            // A new ZDOMan is made for each placement and the previous ZDOMan.instance is put back
            // afterwards, so counts never carry over between calls.
            ZDOMan previous = ZDOMan.instance;
            // The log length before placing, so only this call's lines are returned.
            int before = _game.Log.Length;
            try
            {
                new ZDOMan();
                var placed = new List<ZDO>();
                zones.PlaceVegetation(new Vector3(640f, 30f, 640f), 17, placed);
                // Placed ZDOs are grouped by prefab hash; for example, three ModRock ZDOs give the
                // entry ModRock hash → 3.
                return (placed.GroupBy(z => z.GetPrefab()).ToDictionary(g => g.Key, g => g.Count()), _game.Log.Substring(before));
            }
            finally
            {
                ZDOMan.instance = previous;
            }
        }

        [Fact]
        public void ModEntryWithGroupsButNoSpreadPlacesOnePerGroup()
        {
            ZoneVegetation weed = Entry("ModWeed", 2, 3, 0f);
            var zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            zones.m_vegetation.Add(weed);
            try
            {
                (Dictionary<int, int> placed, string log) = Place(zones);
                // Min 2 and max 3 at radius 0 would stack 2 or 3 plants on one spot; now one is
                // placed.
                Assert.Equal(1, placed["ModWeed".GetStableHashCode()]);
                Assert.Equal((1, 1), (weed.m_groupSizeMin, weed.m_groupSizeMax));
                Assert.Contains(weed, StackedVegetationFix.Changed);
                Assert.Contains("Vegetation: 1 mod entries placed groups on one spot; now one per group: ModWeed", log);
            }
            finally
            {
                // Changed is static, so the entry is taken out so other tests don't see it.
                StackedVegetationFix.Changed.Remove(weed);
            }
        }

        [Fact]
        public void GameEntriesSpreadEntriesAndSinglePlantsStayAndLaterEntriesAreCheckedToo()
        {
            // location is the game's entry (in LocationList) and alt is an AltBiome's. Both keep
            // their sizes.
            ZoneVegetation location = Entry("LocationBush", 3, 3, 0f), alt = Entry("AltFern", 2, 2, 0f);
            ZoneVegetation spread = Entry("ModRock", 3, 3, 2f), single = Entry("ModReed", 1, 1, 0f);
            ZoneVegetation noPrefab = Entry(null, 3, 4, 0f), late = Entry("ModKelp", 2, 2, 0f);
            // Entry takes m_name from the prefab name, which is null here, so a name is given for
            // the log.
            noPrefab.m_name = "NoPrefabEntry";
            var list = new GameObject("LocationList").AddComponent<LocationList>();
            list.m_vegetation.Add(location);
            var altBiome = new AltBiome();
            altBiome.m_addVegetation.Add(alt);
            AltBiomeList.m_altBiomes.Add(altBiome);
            var zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            // The null entry in the list is skipped without error.
            zones.m_vegetation.AddRange(new[] { location, alt, spread, single, null, noPrefab });
            try
            {
                (Dictionary<int, int> placed, string log) = Place(zones);
                // Game, AltBiome, spread (radius 2) and single-plant entries place their full
                // groups: 3, 2, 3 and 1.
                Assert.Equal((3, 2, 3, 1), (placed["LocationBush".GetStableHashCode()], placed["AltFern".GetStableHashCode()],
                    placed["ModRock".GetStableHashCode()], placed["ModReed".GetStableHashCode()]));
                Assert.Equal((3, 2, 3), (location.m_groupSizeMax, alt.m_groupSizeMax, spread.m_groupSizeMax));
                // The entry with no prefab is still changed to 1 and 1, and the log names it by
                // m_name.
                Assert.Equal((1, 1), (noPrefab.m_groupSizeMin, noPrefab.m_groupSizeMax));
                Assert.Contains("Vegetation: 1 mod entries placed groups on one spot; now one per group: NoPrefabEntry", log);

                // The same list again: nothing to do, nothing logged.
                Assert.DoesNotContain("Vegetation:", Place(zones).Item2);

                // An entry a mod adds later is fixed before the next area.
                zones.m_vegetation.Add(late);
                (placed, log) = Place(zones);
                Assert.Equal(1, placed["ModKelp".GetStableHashCode()]);
                Assert.Contains("now one per group: ModKelp", log);
            }
            finally
            {
                Object.Destroy(list.gameObject);
                AltBiomeList.m_altBiomes.Remove(altBiome);
                // Only the two entries changed here are removed from the static set.
                StackedVegetationFix.Changed.ExceptWith(new[] { noPrefab, late });
            }
        }
    }
}
