/*
 * These tests check TranslationLoadFix by counting reads, not by timing. SetUp adds CSV text
 * assets to the static Localization.LanguageFiles for as long as it takes to build and set up some
 * Localization objects. Each test then compares the Localization.Reads counter, or a mod's static
 * FileReads counter, before and after. Words and ModReads use reflection to reach private state:
 * the m_translations dictionary, and the FileReads field on the Localizer type inside each
 * plugin's own assembly. Every assertion uses a difference between two counts, so reads made by
 * earlier tests in the shared "game" collection do not affect the result.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    // Each test that counts the mods' reads sets up a language no other test uses.
    [Collection("game")]
    public sealed class TranslationLoadFixTests
    {
        readonly Game _game;

        /// <summary>
        /// xUnit passes in the Game shared by the "game" collection; only the startup-log assertion
        /// uses it.
        /// </summary>
        public TranslationLoadFixTests(Game game) => _game = game;

        /// <summary>
        /// GetValue returns the object's own dictionary, so asserting on it sees exactly the words
        /// set up.
        /// </summary>
        static Dictionary<string, string> Words(Localization l) =>
            (Dictionary<string, string>)AccessTools.Field(typeof(Localization), "m_translations").GetValue(l);

        /// <summary>
        /// The header fixes the column order, so "axe,Axe,Axt" gives key axe the English word Axe
        /// and the German word Axt.
        /// </summary>
        static TextAsset Csv(string rows) => new TextAsset("key,English,German\n" + rows);

        // New Localization objects, each set up in the language with the game's files given.
        static Localization[] SetUp(string language, int count, params TextAsset[] files)
        {
            Localization.LanguageFiles.AddRange(files);
            // The finally removes only the files passed in, so LanguageFiles goes back to how it
            // was even if SetupLanguage throws. With no files, as in the French and German tests,
            // nothing is added or removed.
            try
            {
                // ToArray builds every object inside the try; a lazy Select would run after the
                // finally had already taken the files out.
                return Enumerable.Range(0, count).Select(_ =>
                {
                    var l = new Localization();
                    l.SetupLanguage(language);
                    return l;
                }).ToArray();
            }
            finally { Localization.LanguageFiles.RemoveAll(files.Contains); }
        }

        // How many times a mod's LocalizationManager copy has searched for and read its files.
        static int ModReads(string guid) => (int)Chainloader.PluginInfos[guid].Instance.GetType().Assembly
            .GetType("LocalizationManager.Localizer").GetField("FileReads").GetValue(null);

        /// <summary>
        /// An empty prefix returns void and so never skips LoadCSV or AddWord; only its presence as
        /// a hook matters.
        /// </summary>
        static void OtherMod() { }

        [Fact]
        public void EnglishObjectsMadeInARowReadEachFileOnceWithTheSameWords()
        {
            int reads = Localization.Reads;
            Localization[] made = SetUp("English", 3, Csv("menu_start,Start,Starten\nmenu_quit,Quit,Beenden"), Csv("axe,Axe,Axt"));
            // Two files and three objects give two reads: each file is read for the first object,
            // and the next two reuse it.
            Assert.Equal(2, Localization.Reads - reads);
            Assert.Equal("Quit", Words(made[2])["menu_quit"]);
            Assert.Equal(Words(made[0]), Words(made[2]));
            // The mods' hooks on SetupLanguage still ran.
            Assert.Equal("Sturdy belt", Words(made[2])["lmo_belt"]);
        }

        [Fact]
        public void OnlyAFileReadWellInALanguageIsRemembered()
        {
            TextAsset file = Csv("menu_start,Start,Starten");
            int reads = Localization.Reads;
            var localization = new Localization();
            Assert.True(localization.LoadCSV(file, "German"));
            Assert.True(localization.LoadCSV(file, "English"));
            Assert.True(new Localization().LoadCSV(file, "German"));
            // German and English from the same file count as two reads, and German on a fresh
            // object reuses the first read, so the store is shared across objects.
            Assert.Equal(2, Localization.Reads - reads);
            // A language the file lacks, or none, fails each time and is read each time.
            Assert.False(localization.LoadCSV(file, "Klingon"));
            Assert.False(localization.LoadCSV(file, "Klingon"));
            Assert.False(localization.LoadCSV(file, null));
            // Two Klingon calls and one null call add three reads, for five in all.
            Assert.Equal(5, Localization.Reads - reads);
            // The failed loads left the English words already set up in place.
            Assert.Equal("Start", Words(localization)["menu_start"]);
        }

        [Fact]
        public void OtherModsHooksOnTheReadKeepEveryWordGoingThroughIt()
        {
            var other = new Harmony("test.other-translation-mod");
            // UnpatchAll with this Id removes only this test's hooks, so later tests see LoadCSV
            // and AddWord as before.
            try
            {
                // Another prefix on LoadCSV: nothing is remembered.
                other.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.LoadCSV)), new HarmonyMethod(typeof(TranslationLoadFixTests), nameof(OtherMod)));
                int reads = Localization.Reads;
                SetUp("English", 2, Csv("axe,Axe,Axt"));
                // With the extra prefix, two objects read the one file twice.
                Assert.Equal(2, Localization.Reads - reads);
                // A hook on AddWord: the fix is not applied.
                other.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.AddWord)), new HarmonyMethod(typeof(TranslationLoadFixTests), nameof(OtherMod)));
                // ApplyVanilla gives this refusal as its return value, checked word for word.
                Assert.Equal("another mod hooks Localization.AddWord, so the words must keep going through it",
                    TranslationLoadFix.ApplyVanilla(new Harmony("test.vanilla")));
            }
            finally { other.UnpatchAll(other.Id); }
        }

        [Fact]
        public void ModCopiesReuseTheirLoadedTextAndTheOddCopyIsLeftAlone()
        {
            Assert.Contains("] LocalizationManager mods: reuse loaded text: applied (1 copies so far, 1 look different and were left alone).", _game.Log);
            string[] mods = { "a.standin.LocalizerModOne", "standin.LocalizerModTwo", "a.standin.LocalizerModOld" };
            // Expected differences are {1, 1, 3}: the two patched copies read once for three
            // objects, while the copy left alone reads once per object.
            int[] reads = mods.Select(ModReads).ToArray();
            // French falls back to each mod's English words.
            Localization[] made = SetUp("French", 3);
            // LocalizerModTwo loaded after the plug-in; its copy is patched at the first SetupLanguage.
            Assert.Equal(new[] { 1, 1, 3 }, mods.Select((m, i) => ModReads(m) - reads[i]));
            // Every object still holds each mod's words, whether they were read or reused.
            foreach (Localization l in made)
            {
                Assert.Equal("Sturdy belt", Words(l)["lmo_belt"]);
                Assert.Equal("Hanging lantern", Words(l)["lmt_lantern"]);
                Assert.Equal("Drying rack", Words(l)["lmd_rack"]);
            }
        }

        [Fact]
        public void HeldTextIsWrittenWithTodaysPlaceholdersAndFollowsALanguageChange()
        {
            var weight = (ConfigEntry<int>)Chainloader.PluginInfos["a.standin.LocalizerModOne"].Instance.Config[new ConfigDefinition("General", "Carry weight")];
            // This first German setup makes ModOne read its text, so the setup after the weight
            // change can reuse it.
            SetUp("German", 1);
            int reads = ModReads("a.standin.LocalizerModOne");
            weight.Value = 200;
            // The finally puts the weight back to 150 for the other tests.
            try
            {
                Localization localization = SetUp("German", 1)[0];
                // Reused text is still filled in with the current value, 200, not the value it was
                // read with.
                Assert.Equal("Traegt bis zu 200 mehr.", Words(localization)["lmo_belt_description"]);
                // No new read took place.
                Assert.Equal(reads, ModReads("a.standin.LocalizerModOne"));
                localization.SetupLanguage("English");
                Assert.Equal("Carries up to 200 more.", Words(localization)["lmo_belt_description"]);
            }
            finally { weight.Value = 150; }
        }
    }
}
