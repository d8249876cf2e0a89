/*
 * Checks how the creature level mod's minimap postfix handles its level circles. With the circles
 * off it draws nothing and keeps no colour copies. With them on it copies the map, forest and
 * height pixels once, draws over the map, and uses the copies to put the map back when the circles
 * are switched off. Load builds a 4 x 4 minimap and runs the postfix as a world load would. Off
 * resets both settings and runs the postfix with no map, which also drops the stored copies.
 */
using CreatureLevelControl;
using UnityEngine;
using Xunit;
using Cllc = CreatureLevelControl.CreatureLevelControl;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class CreatureLevelMapCirclesFixTests
    {
        public CreatureLevelMapCirclesFixTests(Game game)
        {
        }

        // A world load with a 4 x 4 map, the circles set as given; returns the map.
        static Minimap Load(DifficultySecondFactor factor, Toggle show, out int draws)
        {
            Minimap instance = Minimap.instance;
            var map = new GameObject("map").AddComponent<Minimap>();
            // Puts back the static instance in case adding the component replaced it.
            Minimap.instance = instance;
            map.m_mapTexture = new Texture2D(4, 4);
            map.m_forestMaskTexture = new Texture2D(4, 4);
            map.m_heightTexture = new Texture2D(4, 4);
            Cllc.difficultySecondFactor.Value = factor;
            Cllc.displayDistanceFromSpawnCircles.Value = show;
            int before = WorldLevelMinimapCircles.drawCount;
            WorldLevelMinimapCircles.PatchMinimapCircles.Postfix(map);
            // Counts only the circle draws that this one postfix call made.
            draws = WorldLevelMinimapCircles.drawCount - before;
            return map;
        }

        static void Off()
        {
            Cllc.difficultySecondFactor.Value = DifficultySecondFactor.None;
            Cllc.displayDistanceFromSpawnCircles.Value = Toggle.Off;
            // The null map is passed on purpose: the postfix must treat it as nothing to draw, not
            // fail.
            WorldLevelMinimapCircles.PatchMinimapCircles.Postfix(null);
        }

        [Fact]
        public void NoCopiesAndNoRedrawWhileTheCirclesAreOff()
        {
            try
            {
                Load(DifficultySecondFactor.Distance, Toggle.Off, out int draws);
                Assert.Equal(0, draws);
                Assert.Null(WorldLevelMinimapCircles.originalMapColors);
                Assert.Null(WorldLevelMinimapCircles.originalForestColors);
                Assert.Null(WorldLevelMinimapCircles.originalHeightColors);
            }
            finally
            {
                Off();
            }
        }

        [Fact]
        public void ShownCirclesAreDrawnOverCopiesUntilTheNextLoad()
        {
            try
            {
                Minimap map = Load(DifficultySecondFactor.Distance, Toggle.On, out int draws);
                Assert.Equal(1, draws);
                // 4 x 4 = 16 pixels in each copy.
                Assert.Equal(16, WorldLevelMinimapCircles.originalMapColors.Length);
                Assert.Equal(16, WorldLevelMinimapCircles.originalHeightColors.Length);
                // Red 1 at the first pixel shows the circle was drawn over it; the restore below
                // brings it back to 0.
                Assert.Equal(1f, map.m_mapTexture.GetPixels()[0].r);

                // Switched off during the session: the stored copies put the map back.
                Cllc.displayDistanceFromSpawnCircles.Value = Toggle.Off;
                WorldLevelMinimapCircles.DrawDistanceLevelCircles(map);
                Assert.Equal(0f, map.m_mapTexture.GetPixels()[0].r);

                // The next load with the circles off drops the copies; no map at all is no error.
                Off();
                Assert.Null(WorldLevelMinimapCircles.originalMapColors);
            }
            finally
            {
                Off();
            }
        }
    }
}
