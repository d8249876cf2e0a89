/*
 * Checks the throttle on the creature level mod's per-frame minimap sector text. The rebuild runs
 * at most once per configured interval of unscaled time, a newly made text object is built on its
 * first frame, and a changed interval applies on the next frame. Frames swaps in the text object
 * and sets the clock, calls the postfix once for each given time, counts rebuilds with the mod's
 * counter, and then restores both.
 */
using BepInEx.Configuration;
using CreatureLevelControl;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class CreatureLevelSectorTextFixTests
    {
        public CreatureLevelSectorTextFixTests(Game game)
        {
        }

        // The mod's per-frame rebuild at each time given, on the text given; returns how many rebuilds ran.
        static int Frames(GameObject sector, params float[] times)
        {
            GameObject text = CreatureSector.minimapSectorText;
            float time = Time.unscaledTime;
            int before = CreatureSector.textUpdates;
            CreatureSector.minimapSectorText = sector;
            try
            {
                foreach (float t in times)
                {
                    Time.unscaledTime = t;
                    CreatureSector.PatchMinimapSectorUpdate.Postfix();
                }
                return CreatureSector.textUpdates - before;
            }
            finally
            {
                CreatureSector.minimapSectorText = text;
                Time.unscaledTime = time;
            }
        }

        [Fact]
        public void TextIsRebuiltAtMostEveryQuarterSecond() => Assert.Equal(2, Frames(new GameObject("sector"), 100f, 100.1f, 100.2f, 100.3f));

        [Fact]
        public void NewTextIsBuiltAtOnce()
        {
            // No text yet: nothing to build, and nothing held back.
            Assert.Equal(0, Frames(null, 100f));
            // A different object at 100.05 is built at once, although only 0.05 s passed since the
            // last call.
            Assert.Equal(1, Frames(new GameObject("sector"), 100.05f));
            Assert.Equal(1, Frames(new GameObject("sector"), 100.1f));
        }

        [Fact]
        public void ChangedSettingIsUsedAtOnce()
        {
            ConfigEntryBase interval = Game.Setting("Minimap level refresh seconds");
            object old = interval.BoxedValue;
            try
            {
                interval.BoxedValue = 0f;
                // An interval of 0 rebuilds on every frame: 3 of 3.
                Assert.Equal(3, Frames(new GameObject("sector"), 200f, 200.01f, 200.02f));
                interval.BoxedValue = 1f;
                // An interval of 1: 300 builds, 300.5 is too soon, and 301 is a full second later,
                // so 2.
                Assert.Equal(2, Frames(new GameObject("sector"), 300f, 300.5f, 301f));
            }
            finally
            {
                interval.BoxedValue = old;
            }
        }
    }
}
