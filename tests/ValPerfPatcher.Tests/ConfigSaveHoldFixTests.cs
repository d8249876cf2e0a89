/*
 * Checks that mod config files are not written on every Bind or value change while mods start or a
 * world loads. Instead the saves are held and written at set points: when the main menu's Start
 * runs, when the local player spawns, on a Reload, or when a peer connects. Each test makes its
 * own ConfigFile in a fresh temp folder and counts the "key = value" lines on disk. The menu start
 * runs once per run through the shared Lazy, and any test that needs a world load goes through it
 * first. Static instances the game code sets are put back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class ConfigSaveHoldFixTests
    {
        readonly Game _game;

        public ConfigSaveHoldFixTests(Game game) => _game = game;

        /// <summary>
        /// A new GUID folder on each call keeps every test's file apart; the folder itself is not
        /// created here.
        /// </summary>
        static string NewPath() => Path.Combine(Path.GetTempPath(), "ValPerfPatcher.Tests", Guid.NewGuid().ToString("N"), "mod.cfg");

        // The settings the file on disk holds.
        static int OnDisk(string path) => File.Exists(path) ? File.ReadLines(path).Count(l => l.Contains(" = ")) : 0;

        /// <summary>
        /// The main menu starts once per test run, in whichever of these tests comes first: the plug-ins started
        /// without it, so saves are still held from their start. A mod then binds 100 settings. The settings on
        /// disk before and after the menu's Start.
        /// </summary>
        static readonly Lazy<(int Before, int After)> MainMenu = new Lazy<(int, int)>(() =>
        {
            string path = NewPath();
            // Passing false for saving on creation means the constructor writes nothing, so any
            // setting on disk comes from a Bind.
            var mod = new ConfigFile(path, false);
            for (int i = 0; i < 100; i++) mod.Bind("General", "Setting " + i, i);
            // Read before the menu starts; the test expects 0 here because the 100 binds are still
            // held.
            int before = OnDisk(path);
            FejdStartup previous = FejdStartup.instance;
            var menu = new GameObject("menu");
            try { menu.AddComponent<FejdStartup>().Start(); }
            finally
            {
                // Puts back whatever instance was set before, in case adding or starting this menu
                // replaced it.
                FejdStartup.instance = previous;
                Object.Destroy(menu);
            }
            return (before, OnDisk(path));
        });

        // Starts a world load on a new object, which the test destroys.
        static ZNet WorldLoad()
        {
            // Forces the one menu start first, so that its release of held saves is over and does
            // not mix with the world-load hold tested next.
            _ = MainMenu.Value;
            return new GameObject("net").AddComponent<ZNet>();
        }

        [Fact]
        public void ModBindingManySettingsAtStartWritesItsFileOnceWhenTheMenuStarts()
        {
            Assert.Equal((0, 100), MainMenu.Value);
            // The counts are matched only by pattern, because they include whatever other plug-ins
            // saved during start.
            Assert.Matches(@"\] Mod config saves: \d+ saves while mods started, written as \d+ file saves\.", _game.Log);
        }

        [Fact]
        public void WorldLoadHoldsSavesUntilThePlayerSpawnsThenNothingIsHeld()
        {
            string path = NewPath(), blocked = NewPath();
            Directory.CreateDirectory(Path.GetDirectoryName(blocked));
            // A file with the name of the folder that the broken config needs, so that folder
            // cannot be created.
            File.WriteAllText(blocked + ".dir", "");
            var mod = new ConfigFile(path, false);
            // A file whose folder cannot be made is reported, and the others are still written.
            var broken = new ConfigFile(Path.Combine(blocked + ".dir", "mod.cfg"), false);
            (ZNet net, Player player) = (ZNet.instance, Player.m_localPlayer);
            ZNet session = WorldLoad();
            var spawned = new GameObject("player");
            try
            {
                for (int i = 0; i < 50; i++) mod.Bind("World", "Setting " + i, i);
                broken.Bind("World", "Setting", 1);
                // Nothing on disk yet: all 50 binds are held while the world loads.
                Assert.Equal(0, OnDisk(path));
                spawned.AddComponent<Player>().OnSpawned(false);
                Assert.Equal(50, OnDisk(path));
                // The 51 held saves are the 50 binds on mod plus the one on broken; only mod's
                // file is written, giving 1 file save.
                Assert.Contains("] Mod config saves: 51 saves while the world loaded, written as 1 file saves.", _game.Log);
                Assert.Contains("] Mod config saves: could not write " + broken.ConfigFilePath, _game.Log);
                mod.Bind("Playing", "Setting", 1);
                // After the spawn nothing is held, so this Bind writes at once and the file has 51
                // settings.
                Assert.Equal(51, OnDisk(path));
            }
            finally
            {
                (ZNet.instance, Player.m_localPlayer) = (net, player);
                Object.Destroy(session.gameObject);
                Object.Destroy(spawned);
            }
        }

        [Fact]
        public void ReloadWritesAHeldFileFirstAndAPeerConnectingWritesTheRest()
        {
            string path = NewPath(), other = NewPath();
            var mod = new ConfigFile(path, false);
            ConfigEntry<int> entry = mod.Bind("World", "Setting", 1);
            ZNet net = ZNet.instance;
            ZNet session = WorldLoad();
            try
            {
                entry.Value = 2;
                new ConfigFile(other, false).Bind("World", "Setting", 3);
                // Reload reads the file back, so the held value 2 must be written first; otherwise
                // Reload would load the old 1.
                mod.Reload();
                Assert.Equal(2, entry.Value);
                // The other file stays held: Reload writes only the file being reloaded.
                Assert.Equal(0, OnDisk(other));
                session.OnNewConnection(new ZNetPeer());
                // A new connection writes every file still held.
                Assert.Equal(1, OnDisk(other));
            }
            finally
            {
                ZNet.instance = net;
                Object.Destroy(session.gameObject);
            }
        }
    }
}
