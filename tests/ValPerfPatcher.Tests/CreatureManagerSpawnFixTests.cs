/*
 * Checks that the creature manager mod builds its spawn entries once when a SpawnSystem wakes and
 * then reuses them. They are built again only when a setting changes, the world is left, another
 * area wakes, or an entry goes missing from the list. Wake counts builds with the mod's counter
 * around calls to AddToSpawnSystem.
 */
using System.Linq;
using CreatureManager;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class CreatureManagerSpawnFixTests
    {
        public CreatureManagerSpawnFixTests(Game game)
        {
        }

        static SpawnSystem Area()
        {
            var area = new GameObject("area").AddComponent<SpawnSystem>();
            // One empty list for the mod to add its entries to.
            area.m_spawnLists.Add(new SpawnSystemList());
            return area;
        }

        // Wakes the areas in turn; returns how many times the mod built its entries.
        static int Wake(params SpawnSystem[] areas)
        {
            int before = Creature.addCount;
            foreach (SpawnSystem area in areas) Creature.AddToSpawnSystem(area);
            return Creature.addCount - before;
        }

        [Fact]
        public void EntriesAreBuiltOnceAndReused()
        {
            SpawnSystem area = Area();
            Assert.Equal(1, Wake(area, area, area));
            // The reused entries appear once each, not again on every wake.
            Assert.Equal(new[] { "Bear", "Fox", "Owl" }, area.m_spawnLists[0].m_spawners.Select(s => s.m_name));
        }

        [Fact]
        public void ChangedSettingLeftWorldOrOtherListBuildsThemAgain()
        {
            SpawnSystem area = Area();
            Wake(area);
            float chance = CreaturePack.CreaturePack.spawnChance.Value;
            try
            {
                CreaturePack.CreaturePack.spawnChance.Value = chance + 10f;
                // A changed spawn chance forces one rebuild, and the second wake reuses it.
                Assert.Equal(1, Wake(area, area));
            }
            finally
            {
                CreaturePack.CreaturePack.spawnChance.Value = chance;
            }
            Wake(area);
            global::Game instance = global::Game.instance;
            var game = new GameObject("game").AddComponent<global::Game>();
            // Restores the static instance; the new Game exists only so that Shutdown, the step
            // run on leaving a world, can be called.
            global::Game.instance = instance;
            game.Shutdown();
            Assert.Equal(1, Wake(area, area));

            // Another area, or an entry gone from this one's list, builds them again; a stray empty entry does not.
            Assert.Equal(1, Wake(Area()));
            area = Area();
            Wake(area);
            area.m_spawnLists[0].m_spawners.RemoveAt(1);
            Assert.Equal(1, Wake(area));
            area.m_spawnLists[0].m_spawners.Add(null);
            // A null added to the list is not treated as a missing entry, so nothing is rebuilt.
            Assert.Equal(0, Wake(area));
        }
    }
}
