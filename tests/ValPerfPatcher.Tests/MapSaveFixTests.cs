using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    /// <summary>
    /// A world to save in: a game, a local player, a 256 x 256 map with some cells explored and three pins (two saved),
    /// and a server whose reference position is public. Dispose puts the game's statics back.
    /// </summary>
    sealed class MapWorld : IDisposable
    {
        readonly global::Game _oldGame = global::Game.instance;
        readonly Player _oldPlayer = Player.m_localPlayer;
        readonly Minimap _oldMap = Minimap.instance;
        readonly ZNet _oldNet = ZNet.instance;
        static readonly System.Reflection.MethodInfo GameUpdate = AccessTools.Method(typeof(global::Game), "Update");
        static readonly System.Reflection.MethodInfo UpdateSaving = AccessTools.Method(typeof(global::Game), "UpdateSaving");

        public readonly global::Game Game = new GameObject("game").AddComponent<global::Game>();
        public readonly PlayerProfile Profile;
        public readonly Minimap Map;
        public readonly ZNet Net;

        public MapWorld(string root)
        {
            // Leaving the last world first, so the fix has no map of an earlier test to compare with.
            Game.m_playerProfile.m_filename = Path.Combine(root, "characters", "left.fch");
            Game.Shutdown();
            Profile = Game.m_playerProfile = new PlayerProfile { m_filename = Path.Combine(root, "characters", Guid.NewGuid() + ".fch") };
            Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
            Player.m_localPlayer.m_inventory.m_inventory.Add(new ItemDrop.ItemData());
            Player.m_localPlayer.m_skills.m_levels["Run"] = 12.5f;
            Map = new GameObject("map").AddComponent<Minimap>();
            for (int i = 0; i < Map.m_explored.Length; i += 7) Map.m_explored[i] = true;
            for (int i = 0; i < Map.m_exploredOthers.Length; i += 11) Map.m_exploredOthers[i] = true;
            for (int i = 0; i < 3; i++)
                Map.m_pins.Add(new Minimap.PinData { m_name = "pin" + i, m_pos = new Vector3(i, 2f, 3f), m_save = i != 1, m_ownerID = i, m_author = "me" });
            Net = new GameObject("net").AddComponent<ZNet>();
            Net.m_publicReferencePosition = true;
        }

        // One frame of the game.
        public void Update() => GameUpdate.Invoke(Game, null);

        // The 30-minute timer firing. Only the timer step of the frame runs, so the frame that finishes the save is
        // always a later one, however fast the pack thread is.
        public void TimerSave()
        {
            Game.m_saveTimer = 1801f;
            UpdateSaving.Invoke(Game, new object[] { 0f });
        }

        // Frames until the fix's job is done with, as the game runs them.
        public void Frames()
        {
            var job = AccessTools.Field(typeof(MapSaveFix), "_job");
            for (var watch = Stopwatch.StartNew(); job.GetValue(null) != null && watch.ElapsedMilliseconds < 60000; Thread.Sleep(1))
                Update();
        }

        // The version and the decompressed payload of map bytes.
        public static (int, string) Payload(byte[] mapData)
        {
            var pkg = new ZPackage(mapData);
            return (pkg.ReadInt(), Convert.ToBase64String(pkg.ReadCompressedPackage().GetArray()));
        }

        public void Dispose()
        {
            global::Game.instance = _oldGame;
            Player.m_localPlayer = _oldPlayer;
            Minimap.instance = _oldMap;
            ZNet.instance = _oldNet;
            SaveSystem.m_sessionFlags = SaveSystemSessionFlags.None;
        }
    }

    [Collection("game")]
    public sealed class MapSaveFixTests
    {
        readonly Game _game;

        public MapSaveFixTests(Game game) => _game = game;

        [Fact]
        public void TimerSaveIsPackedOnAnotherThreadAndFinishedAFrameLaterWithGetMapDatasBytes()
        {
            using var world = new MapWorld(_game.Root);
            world.TimerSave();
            Assert.Equal(0, world.Profile.m_saves);
            Assert.Equal(0f, world.Game.m_saveTimer);

            world.Frames();
            Assert.Equal(1, world.Profile.m_saves);
            Assert.Equal(MapWorld.Payload(world.Map.GetMapData()), MapWorld.Payload(world.Profile.m_mapData));
            Assert.Contains("Character save: map packed on another thread in", _game.Log);
        }

        [Fact]
        public void AnUnchangedMapReusesTheLastBytesAndAChangedOneIsPackedAgain()
        {
            using var world = new MapWorld(_game.Root);
            world.TimerSave();
            world.Frames();
            byte[] first = world.Profile.m_mapData;

            world.TimerSave();
            Assert.Equal(2, world.Profile.m_saves);
            Assert.Same(first, world.Profile.m_mapData);

            world.Map.m_explored[1] = true;
            world.TimerSave();
            Assert.Equal(2, world.Profile.m_saves);
            world.Frames();
            Assert.Equal(3, world.Profile.m_saves);
            Assert.NotEqual(MapWorld.Payload(first), MapWorld.Payload(world.Profile.m_mapData));
            Assert.Equal(MapWorld.Payload(world.Map.GetMapData()), MapWorld.Payload(world.Profile.m_mapData));
            Assert.StartsWith("payload identical: True", MapSaveFix.SelfTest());
        }

        [Fact]
        public void ServerRequestsAreMovedAndLogoutAndCommandSavesGoTheGamesWay()
        {
            using var world = new MapWorld(_game.Root);
            world.Game.SavePlayerProfile(false, true);
            Assert.Equal(0, world.Profile.m_saves);
            world.Frames();
            Assert.Equal(1, world.Profile.m_saves);

            // A logout and a save command: each saves at once with the map GetMapData gives then.
            world.Map.m_exploredOthers[2] = true;
            world.Game.Shutdown();
            Assert.Equal(2, world.Profile.m_saves);
            Assert.True(world.Profile.m_haveLogoutPoint);
            world.Map.m_exploredOthers[3] = true;
            world.Game.SavePlayerProfile(false, false);
            Assert.Equal(3, world.Profile.m_saves);
            Assert.Equal(MapWorld.Payload(world.Map.GetMapData()), MapWorld.Payload(world.Profile.m_mapData));
        }

        [Fact]
        public void ASaveWhileTheMapIsPackedDropsThePackedMap()
        {
            using var world = new MapWorld(_game.Root);
            world.TimerSave();
            world.Map.m_explored[4] = true;
            world.Game.SavePlayerProfile(false, false);
            Assert.Equal(1, world.Profile.m_saves);

            world.Frames();
            Assert.Equal(1, world.Profile.m_saves);
            Assert.Equal(MapWorld.Payload(world.Map.GetMapData()), MapWorld.Payload(world.Profile.m_mapData));
        }

        [Fact]
        public void BlockedMemoryOnlyOrMaplessSavesGoTheGamesWay()
        {
            using var world = new MapWorld(_game.Root);
            world.Net.m_hardSaveBlock = true;
            world.Game.SavePlayerProfile(false, true);
            Assert.Equal(1, world.Profile.m_saves);

            SaveSystem.m_sessionFlags = SaveSystemSessionFlags.MemoryOnly;
            world.TimerSave();
            Assert.Equal(2, world.Profile.m_saves);
            SaveSystem.m_sessionFlags = SaveSystemSessionFlags.None;

            // The map is gone (leaving a world): the save runs at once, and the fix stays on.
            UnityEngine.Object.Destroy(world.Map);
            world.TimerSave();
            Assert.Equal(3, world.Profile.m_saves);
            Assert.DoesNotContain("saving the game's way for the rest of this session", _game.Log);
        }
    }
}
