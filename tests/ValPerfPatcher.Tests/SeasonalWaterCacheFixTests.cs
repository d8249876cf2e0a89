/*
 * Tests the fix between Seasonality and ValheimCommunityPatch. Freezing or thawing a zone removes
 * that zone's water volume from the shared material cache and leaves other water cached. When
 * Seasonality is absent, the fix logs that it does nothing.
 */
using System.IO;
using Seasonality;
using UnityEngine;
using ValheimCommunityPatch.Patches.Performance;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SeasonalWaterCacheFixTests
    {
        public SeasonalWaterCacheFixTests(Game game)
        {
        }

        [Fact]
        public void SeasonChangeDropsTheSwappedWaterFromTheCache()
        {
            using var scene = new IceScene(9500f);
            // Water 100 m away that does not belong to the frozen zone.
            var other = scene.Make("other water", 100f, 30f, typeof(WaterVolume)).GetComponent<WaterVolume>();
            var material = new Material((Shader)null);
            try
            {
                foreach (var freeze in new[] { false, true })
                {
                    // Both entries are refilled each pass, so the thaw and the freeze are each
                    // checked on their own.
                    WaterVolumeMaterialCachePatch.Cache[scene.Water] = WaterVolumeMaterialCachePatch.Cache[other] = material;
                    if (freeze) scene.Zone.FreezeWater();
                    else scene.Zone.ThawWater();
                    Assert.False(WaterVolumeMaterialCachePatch.Cache.ContainsKey(scene.Water));
                    Assert.True(WaterVolumeMaterialCachePatch.Cache.ContainsKey(other));
                }
                // A zone with no water.
                scene.Zone.m_waterVolume = null;
                // With no water volume, the thaw removes nothing from the cache.
                scene.Zone.ThawWater();
                Assert.True(WaterVolumeMaterialCachePatch.Cache.ContainsKey(other));
            }
            finally
            {
                // The cache is static, so it is emptied for later tests.
                WaterVolumeMaterialCachePatch.Cache.Clear();
            }
        }

        [Fact]
        public void WithoutSeasonalityItStepsAside()
        {
            string root = Game.NewGameFolder();
            // Runs a fresh game host from a copy of the game folder with the Seasonality plugin
            // folder removed.
            Directory.Delete(Path.Combine(root, "BepInEx", "plugins", "Seasonality"), true);
            string log = Game.RunHost(root);
            Assert.Contains("] Seasonality with ValheimCommunityPatch: water keeps moving after a season change: "
                + "Seasonality is not installed, nothing to do.", log);
        }
    }
}
