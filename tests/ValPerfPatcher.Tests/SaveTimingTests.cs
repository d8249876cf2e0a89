/*
 * Tests SaveTiming. Measure(n) runs up to ten character saves with temporary patches that time
 * each step. It reports one line per save with the steps slowest first, then a line of steps it
 * could not find. Begin and End do the same over the game's own saves until End. After either,
 * SavePlayerProfile must again carry only this plugin's patch.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SaveTimingTests
    {
        readonly Game _game;

        public SaveTimingTests(Game game) => _game = game;

        /// <summary>
        /// The Harmony owners of Game.SavePlayerProfile; only Plugin.Guid remaining shows the
        /// timing patches were removed.
        /// </summary>
        static string[] Owners() =>
            Harmony.GetPatchInfo(AccessTools.Method(typeof(global::Game), nameof(global::Game.SavePlayerProfile))).Owners.ToArray();

        [Fact]
        public void MeasureGivesEachSavesStepsSlowestFirstAndUnpatches()
        {
            using var world = new MapWorld(_game.Root);
            string[] lines = SaveTiming.Measure(2).Split('\n');

            Assert.StartsWith("save 1: ", lines[0]);
            Assert.StartsWith("save 2: ", lines[1]);
            foreach (string line in lines.Take(2))
            {
                Assert.Contains(" Game.SavePlayerProfile ", line);
                Assert.Contains(" Minimap.GetMapData ", line);
                // Takes the number after each "Type.Method" entry, in line order, for the
                // slowest-first check.
                double[] ms = Regex.Matches(line, @" \w+\.[\w.]+ (\d+\.\d)").Select(m => double.Parse(m.Groups[1].Value)).ToArray();
                Assert.Equal(ms.OrderByDescending(x => x), ms);
            }
            // The third line lists the steps the measure could not patch.
            string missing = lines[2];
            Assert.StartsWith("not found: ZNet.EnoughDiskSpaceAvailable, ZNet.Save,", missing);
            foreach (string step in new[] { "PlayerProfile.", "Player.Save", "Inventory.Save", "Skills.Save", "Minimap.", "ZPackage.", "FileWriter." })
                Assert.DoesNotContain(step, missing);
            // Measure(2) made the profile save exactly twice.
            Assert.Equal(2, world.Profile.m_saves);
            Assert.Equal(new[] { Plugin.Guid }, Owners());
        }

        [Fact]
        public void MeasureRunsOneToTenSavesAndOnlyInAWorld()
        {
            using var world = new MapWorld(_game.Root);
            // Measure(0) still runs one save, and 25 is held to 10.
            Assert.Single(Regex.Matches(SaveTiming.Measure(0), "^save ", RegexOptions.Multiline));
            Assert.Equal(10, Regex.Matches(SaveTiming.Measure(25), "^save ", RegexOptions.Multiline).Count);
            // With no Minimap instance, the call reports that it is not in a world.
            Minimap.instance = null;
            Assert.Equal("not in a world", SaveTiming.Measure());
        }

        [Fact]
        public void BeginThenSavesThenEndGivesTheTotals()
        {
            // End before Begin reports that no timing is running.
            Assert.Equal("not timing (call Begin first)", SaveTiming.End());
            using var world = new MapWorld(_game.Root);
            Assert.Equal("timing character saves; read with End", SaveTiming.Begin());
            // A timer save, which the map save fix finishes a frame later, and a logout.
            world.TimerSave();
            world.Frames();
            world.Game.Shutdown();
            string end = SaveTiming.End();

            // The profile is saved twice, yet SavePlayerProfile is timed three times.
            Assert.Equal(2, world.Profile.m_saves);
            Assert.StartsWith("since Begin:", end);
            Assert.Matches(@" Game\.SavePlayerProfile [\d.]+ \(x3\);", end);
            // The map save fix's postfix is also timed.
            Assert.Contains(" MapSaveFix.UpdatePostfix ", end);
            Assert.Equal(new[] { Plugin.Guid }, Owners());
            // End also stops timing, so a second End has nothing to report.
            Assert.Equal("not timing (call Begin first)", SaveTiming.End());
        }
    }
}
