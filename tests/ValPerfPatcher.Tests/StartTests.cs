/*
 * Checks plug-in start-up from the outside. It reads the shared game log, and it runs fresh game
 * folders as a host with given config lines, then reads their log and config file. The tests cover
 * the early plug-in loading first and every on/off switch logging exactly once in config order.
 * They also cover setting defaults and how they are written, switches turned off or on, a missing
 * target mod, a clamped setting and a missing preloader.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        readonly Game _game;

        public StartTests(Game game) => _game = game;

        /// <summary>
        /// Splits on \n and trims a trailing \r, so Windows and Unix line endings read alike.
        /// </summary>
        static string[] Lines(string log) => log.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        [Fact]
        public void EarlyPluginLoadsFirstAndAppliesItsFourFixes()
        {
            // The first Loading line in the log must be the early plug-in's.
            Assert.EndsWith("Loading [ValPerfPatcher (early start) 1.0.32]", Lines(_game.Log).First(l => l.Contains("Loading [")));
            Assert.Null(EarlyPlugin.VanillaResult);
            Assert.Null(EarlyPlugin.LocalizerResult);
            Assert.Null(EarlyPlugin.BundleResult);
            Assert.Null(EarlyPlugin.ConfigResult);
        }

        [Fact]
        public void StartLogsEveryFixOnceInOrderAndWritesItsSettings()
        {
            string root = Game.NewGameFolder();
            string[] log = Lines(Game.RunHost(root));
            string config = File.ReadAllText(Game.ConfigFile(root));

            // The [Fixes] switches are bound in Plugin.cs's order, the same order as the log lines.
            string fixes = config.Substring(config.IndexOf("[Fixes]"));
            // The section ends at the next line starting with '[', or at the end of the file if it
            // is the last section.
            fixes = fixes.Substring(0, fixes.IndexOf("\n[") < 0 ? fixes.Length : fixes.IndexOf("\n["));
            // Takes every name = true/false line in the section; group 1 is the switch name.
            string[] names = Regex.Matches(fixes, @"^(.+) = (true|false)\r?$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(53, names.Length);
            // For each switch, exactly one log line must contain ':ValPerfPatcher] name: ', and
            // its index is kept.
            int[] at = names.Select(n => Assert.Single(log.Select((line, i) => (line, i)), e => e.line.Contains(":ValPerfPatcher] " + n + ": ")).i).ToArray();
            // The indexes must already be ascending, so the log follows the config's order.
            Assert.Equal(at.OrderBy(i => i), at);
            Assert.DoesNotContain(log, l => l.Contains("Exception") || l.Contains("not applied"));
            Assert.Contains("World: remove stacked mod plants = false", config);

            foreach (string setting in new[]
            {
                "Minimap level refresh seconds = 0.25", "Static object ground check interval = 2",
                "Floating object sync step cm = 5", "Snow cap percent = 10", "Cap Deep North too = false",
                "Cap applies to = Objects", "Capped pieces = ",
                "Creatures left alone by the ice fix = Neck, Seal, Seal_Pup, Neck_RtD, NeckSummon_RtD",
            })
            {
                string value = setting.Substring(setting.IndexOf(" = ") + 3);
                // Each setting must follow BepInEx's description block, whose Default value equals
                // the written value. For example, 'Snow cap percent = 10' needs '# Default value:
                // 10' just above it, with an optional '# Accept' line between. Line endings are
                // turned into \n first.
                Assert.Matches(@"## .+\n# Setting type: \w+\n# Default value: " + Regex.Escape(value) + @"\n(# Accept.+\n)?"
                    + Regex.Escape(setting) + @"\r?\n", config.Replace("\r\n", "\n"));
            }
            // The config saves held while the plug-ins started are written when the game closes.
            Assert.Contains(log, l => l.Contains("saves while mods started"));
        }

        [Fact]
        public void SwitchedOffEarlyFixIsNotAppliedAndTheOthersAre()
        {
            // RunHost takes extra config lines: a section header, then the settings under it.
            string[] log = Lines(Game.RunHost(Game.NewGameFolder(), "[Fixes]",
                "Mod config saves: write each file once at startup = false"));
            // The last line about this switch must report it off.
            Assert.Contains("ValPerfPatcher] Mod config saves: write each file once at startup: off in config.", log.Last(l => l.Contains("Mod config saves: write")));
            // With the switch off, no held saves are reported.
            Assert.DoesNotContain(log, l => l.Contains("saves while"));
            foreach (string name in new[] { EarlyPlugin.VanillaFix, EarlyPlugin.LocalizerFix, EarlyPlugin.BundleFix })
                Assert.Contains(log, l => l.Contains("ValPerfPatcher] " + name + ": applied"));
        }

        [Fact]
        public void SwitchedFixesFollowTheConfig()
        {
            string[] log = Lines(Game.RunHost(Game.NewGameFolder(), "[Fixes]",
                "Base game: distance check without garbage = false", "World: remove stacked mod plants = true"));
            Assert.Contains(log, l => l.EndsWith("] Base game: distance check without garbage: off in config."));
            Assert.Contains(log, l => l.EndsWith("] World: remove stacked mod plants: applied."));
        }

        [Fact]
        public void MissingTargetModIsNotPatched()
        {
            string root = Game.NewGameFolder();
            // The whole MultiUserChest plug-in folder is deleted, recursively, before the host
            // runs.
            Directory.Delete(Path.Combine(root, "BepInEx", "plugins", "MultiUserChest"), true);
            string[] log = Lines(Game.RunHost(root));
            Assert.Contains(log, l => l.EndsWith("] MultiUserChest: forget old inventories when a world starts: "
                + "com.maxsch.valheim.MultiUserChest not installed, nothing to do."));
        }

        [Fact]
        public void SettingOutOfRangeIsReadAsItsLimit()
        {
            string root = Game.NewGameFolder();
            Game.RunHost(root, "[Snow]", "Snow cap percent = 250");
            // 250 is above the range, so the value saved back is 100.
            Assert.Contains("Snow cap percent = 100", File.ReadAllText(Game.ConfigFile(root)));
        }

        [Fact]
        public void MissingPreloaderIsReported()
        {
            // This message comes from the shared fixture's log, not from a fresh run.
            Assert.Contains("ValPerfPatcher.Preloader.dll is missing from BepInEx\\patchers", _game.Log);
        }
    }
}
