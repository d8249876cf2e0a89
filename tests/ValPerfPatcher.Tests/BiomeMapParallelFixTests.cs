/*
 * Checks a patch that fills a world's 2048 by 2048 biome map on several threads: its map must
 * equal the game's own fill cell for cell, and it must stand down in some cases. Fill installs a
 * WorldGenerator for the world, lets a test adjust it, runs GenerateBiomePoints as the game does
 * at load, and returns the map with the log written meanwhile. It restores the previous generator
 * even when the fill throws. The patch logs whether it used the game's or Worldhalla's lookups,
 * and leaves the fill to the game when another Harmony owner hooks the lookups or no generator
 * exists.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class BiomeMapParallelFixTests
    {
        /// <summary>
        /// The method the patch hooks, used to remove the prefix for one comparison fill.
        /// </summary>
        static readonly MethodInfo GeneratePoints = AccessTools.Method(typeof(AltBiomeWorldData), nameof(AltBiomeWorldData.GenerateBiomePoints));
        readonly Game _game;

        public BiomeMapParallelFixTests(Game game) => _game = game;

        // Fills the biome map of a new world with this seed as the game does when it loads; returns the map and the log lines.
        (AltBiomeWorldData, string) Fill(World world, Action<WorldGenerator> prepare = null)
        {
            WorldGenerator previous = WorldGenerator.instance;
            int before = _game.Log.Length;
            try
            {
                WorldGenerator.instance = new WorldGenerator { m_world = world };
                prepare?.Invoke(WorldGenerator.instance);
                AltBiomeWorldData.GenerateBiomePoints(world);
                Assert.True(world.m_biomeData.PointsGenerated);
                // Also checks that the filled data points back at this world through its private
                // m_world.
                Assert.Same(world, AccessTools.FieldRefAccess<AltBiomeWorldData, World>("m_world")(world.m_biomeData));
                return (world.m_biomeData, _game.Log.Substring(before));
            }
            finally
            {
                WorldGenerator.instance = previous;
            }
        }

        static void SameMap(AltBiomeWorldData expected, AltBiomeWorldData actual)
        {
            // Counting every differing cell makes a failure show how far apart the maps are, not
            // only the first mismatch.
            int differ = 0;
            for (int i = 0; i < 2048; i++)
                for (int j = 0; j < 2048; j++)
                    if (expected.PointBiomes[j, i] != actual.PointBiomes[j, i] || expected.PointHeights[j, i] != actual.PointHeights[j, i]) differ++;
            Assert.Equal(0, differ);
        }

        [Fact]
        public void GameWorldMapIsFilledOnAllCoresAndIsTheGamesMap()
        {
            (AltBiomeWorldData parallel, string log) = Fill(new World { m_seed = 42 });
            Assert.Matches(@"Biome map: filled on \d+ threads in [\d.]+ s \(game lookups\)\.", log);

            // Removes only this plugin's prefix, so the next fill of the same seed is the game's
            // own.
            new Harmony(Plugin.Guid).Unpatch(GeneratePoints, HarmonyPatchType.Prefix, Plugin.Guid);
            try
            {
                SameMap(Fill(new World { m_seed = 42 }).Item1, parallel);
            }
            finally
            {
                // Put back in finally so later tests still see the patch.
                BiomeMapParallelFix.Apply(new Harmony(Plugin.Guid), BepInEx.Logging.Logger.CreateLogSource(Plugin.Name));
            }
        }

        static void Build(WorldGenerator generator)
        {
            // Gives the world a Worldhalla generator with one byte of settings and pregenerates
            // it, so the patch uses Worldhalla's lookups.
            generator.m_world.SetGenerator(new CompatibleGeneratorBinding(new RegisteredGenerator("test.biomes"), new BlobSettings(new byte[] { 16 })));
            generator.Pregenerate();
        }

        /// <summary>
        /// An empty postfix: hooking GetBiomeHeight from another Harmony owner is enough to make
        /// the patch stand down.
        /// </summary>
        static void Nothing()
        {
        }

        [Fact]
        public void WorldhallaWorldUsesItsLookupsAndAnotherModsHookLeavesTheFillToTheGame()
        {
            (AltBiomeWorldData parallel, string log) = Fill(new World { m_seed = 7, m_uid = 9100 }, Build);
            Assert.Matches(@"Biome map: filled on \d+ threads in [\d.]+ s \(Worldhalla lookups\)\.", log);

            MethodInfo height = AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight));
            var other = new Harmony("x.test");
            other.Patch(height, postfix: new HarmonyMethod(typeof(BiomeMapParallelFixTests), nameof(Nothing)));
            try
            {
                (AltBiomeWorldData usual, string standDown) = Fill(new World { m_seed = 7, m_uid = 9101 }, Build);
                Assert.Contains("Biome map: filled the usual way (x.test also hooks the biome lookups).", standDown);
                // The same seed and generator filled the usual way must give the threaded map.
                SameMap(usual, parallel);
            }
            finally
            {
                other.UnpatchAll("x.test");
            }
        }

        [Fact]
        public void WithoutAWorldGeneratorTheGamesOwnFillRuns()
        {
            var world = new World { m_seed = 3 };
            int before = _game.Log.Length;
            // The prepare step removes the generator, so the patch stands down and the game's own
            // fill throws, leaving m_biomeData unset.
            Assert.Throws<NullReferenceException>(() => Fill(world, g => WorldGenerator.instance = null));
            Assert.Contains("Biome map: filled the usual way (no world generator).", _game.Log.Substring(before));
            Assert.Null(world.m_biomeData);
        }
    }
}
