/*
 * Tests early world building for Worldhalla worlds. Hosting a world through ZNet.SetServer starts
 * a build at once. On a join, the world last seen on that server is read from a cache file and
 * built as the game loads. WorldGenerator.Pregenerate then takes that build only when the world's
 * uid, seed and settings bytes still match; otherwise it cancels the build and builds normally.
 * WorldGenerationTask.Started and Cancelled are global counters, so each test compares them with
 * the values it read at the start.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class RiverheimLoadFixTests : IDisposable
    {
        static readonly RegisteredGenerator Generator = new RegisteredGenerator("test.riverheim");
        /// <summary>
        /// Bumped with Interlocked.Increment so every world made here gets its own uid.
        /// </summary>
        static long _uid = 7000;
        readonly Game _game;

        public RiverheimLoadFixTests(Game game)
        {
            _game = game;
            // Every test instance registers the one test generator, so the worlds made below can
            // bind to it.
            Registry.Register(Generator);
        }

        static World NewWorld(string name, int seed, params byte[] settings)
        {
            // The settings bytes become the world's BlobSettings.
            var world = new World { m_name = name, m_seed = seed, m_uid = Interlocked.Increment(ref _uid) };
            world.SetGenerator(new CompatibleGeneratorBinding(Generator, new BlobSettings(settings)));
            return world;
        }

        static WorldGenerator Pregenerate(World world)
        {
            // A fresh WorldGenerator for the world; it is returned so tests can read the build
            // task it ended up with.
            var generator = new WorldGenerator { m_world = world };
            generator.Pregenerate();
            return generator;
        }

        // The log lines the action adds; with waitFor, up to 2 s more for a line logged when a build ends.
        string Added(Action action, string waitFor = "")
        {
            int before = _game.Log.Length;
            action();
            // Polls at most 40 times × 50 ms = 2 s; with the default empty waitFor, Contains is
            // true at once and nothing waits.
            for (int i = 0; i < 40 && !_game.Log.Substring(before).Contains(waitFor); i++) Thread.Sleep(50);
            return _game.Log.Substring(before);
        }

        /// <summary>
        /// Leaves server mode with no world after each test, so an early build cannot carry into
        /// the next test.
        /// </summary>
        public void Dispose() => ZNet.SetServer(false, false, false, "", "", null);

        static void Host(World world) => ZNet.SetServer(true, false, false, world?.m_name, "", world);

        [Fact]
        public void HostedWorldStartsBuildingAtSetServerAndPregenerateTakesThatBuild()
        {
            World world = NewWorld("Host", 123, 1, 2);
            int started = WorldGenerationTask.Started;
            string log = Added(() =>
            {
                Host(world);
                // The build starts inside SetServer, before any Pregenerate.
                Assert.Equal(started + 1, WorldGenerationTask.Started);
                // Waits past the build's length so the build is finished before Pregenerate asks
                // for it.
                Thread.Sleep(WorldGenerationTask.BuildMilliseconds + 200);
                Assert.True(Pregenerate(world).GetTask().Completion.IsCompleted);
            });
            // Pregenerate started nothing of its own; it took the early build.
            Assert.Equal(started + 1, WorldGenerationTask.Started);
            Assert.Contains("Worldhalla: started building world 'Host' (test.riverheim) early, while the game loads.", log);
            Assert.Contains("Worldhalla: early build used (it was already finished, ", log);
        }

        [Fact]
        public void AnotherSeedOrSettingsCancelTheEarlyBuildAndEqualSettingsBytesUseIt()
        {
            int started = WorldGenerationTask.Started, cancelled = WorldGenerationTask.Cancelled;
            World seed = NewWorld("Seed", 5);
            Host(seed);
            // The seed changes after the early build started.
            seed.m_seed = 6;
            Assert.Contains("the early build was for another world; building normally.", Added(() => Pregenerate(seed)));
            // Two builds (the early one and the normal rebuild) and one cancel.
            Assert.Equal((started + 2, cancelled + 1), (WorldGenerationTask.Started, WorldGenerationTask.Cancelled));

            World tuned = NewWorld("Tuned", 5, 1);
            Host(tuned);
            // Settings bytes go from { 1 } to { 2 }, so this is the second early build, cancelled
            // and rebuilt: started + 4, cancelled + 2.
            tuned.SetGenerator(new CompatibleGeneratorBinding(Generator, new BlobSettings(new byte[] { 2 })));
            Assert.Contains("world settings changed after the early build started; building normally.", Added(() => Pregenerate(tuned)));
            Assert.Equal((started + 4, cancelled + 2), (WorldGenerationTask.Started, WorldGenerationTask.Cancelled));

            World same = NewWorld("Same", 5, 1);
            Host(same);
            // A new BlobSettings holding equal bytes counts as unchanged, so only the early build
            // of this world is added (started + 5) and nothing more is cancelled.
            same.SetGenerator(new CompatibleGeneratorBinding(Generator, new BlobSettings(new byte[] { 1 })));
            Pregenerate(same).GetTask().Completion.Wait();
            Assert.Equal((started + 5, cancelled + 2), (WorldGenerationTask.Started, WorldGenerationTask.Cancelled));
        }

        [Fact]
        public void MenuSeedZeroGameWorldsAndClientsBuildNothingEarlyAndALeftBuildIsCancelled()
        {
            int started = WorldGenerationTask.Started, cancelled = WorldGenerationTask.Cancelled;
            World menu = NewWorld("Menu", 9);
            menu.m_menu = true;
            Host(menu);
            // A seed of 0 builds nothing early, nor do the world with no generator bound and the
            // null world below.
            Host(NewWorld("Zero", 0));
            Host(new World { m_name = "Game", m_seed = 9, m_uid = Interlocked.Increment(ref _uid) });
            Host(null);
            // Not a server, so this is a client and nothing is built.
            ZNet.SetServer(false, false, false, "", "", NewWorld("Client", 9));
            Assert.Equal(started, WorldGenerationTask.Started);

            Host(NewWorld("Left", 9));
            // Leaving server mode cancels the build that hosting "Left" started.
            ZNet.SetServer(false, false, false, "", "", null);
            Assert.Equal((started + 1, cancelled + 1), (WorldGenerationTask.Started, WorldGenerationTask.Cancelled));
        }

        [Fact]
        public void JoinStartsTheWorldRememberedForThatServerAndUsesItOnlyForTheSameWorld()
        {
            // A fresh host name, so the cache file has no line for it yet.
            string host = "join-" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(Paths.CachePath, "ValPerfPatcher", "worldhalla-server-worlds.txt");
            World world = NewWorld("Joined", 77, 3);
            ZNet previous = ZNet.instance;
            int started = WorldGenerationTask.Started, cancelled = WorldGenerationTask.Cancelled;
            // Simulates a join: drops the current ZNet, leaves server mode, sets the server
            // address and makes a new ZNet.
            void Join(string server)
            {
                ZNet.instance = null;
                ZNet.SetServer(false, false, false, "", "", null);
                ZNet.SetServerHost(server, 2456, OnlineBackendType.Socket);
                new GameObject("ZNet").AddComponent<ZNet>();
            }
            // The world as the server sends it: same name, seed and settings bytes { 3 }, with the
            // chosen uid.
            World Arrives(long uid)
            {
                var arrived = new World { m_name = "Joined", m_seed = 77, m_uid = uid };
                arrived.SetGenerator(new CompatibleGeneratorBinding(Generator, new BlobSettings(new byte[] { 3 })));
                return arrived;
            }
            try
            {
                // The first join only remembers the world; Worldhalla builds it at the usual time.
                Join(host);
                Pregenerate(world);
                // The one build is the normal one from Pregenerate; the join itself built nothing.
                Assert.Equal(started + 1, WorldGenerationTask.Started);
                // Newest line first, tab separated: backend/host:port, name, seed, uid, generator
                // id, then the settings as text.
                Assert.Equal($"Socket/{host}:2456\tJoined\t77\t{world.m_uid}\ttest.riverheim\tAw==", File.ReadLines(file).First());

                // The second join to the same server starts the remembered world early; the log
                // line that Pregenerate used it comes when the build ends, hence the wait text.
                string log = Added(() =>
                {
                    Join(host);
                    Assert.Equal(started + 2, WorldGenerationTask.Started);
                    Pregenerate(Arrives(world.m_uid));
                }, "the world load waited");
                Assert.Equal(started + 2, WorldGenerationTask.Started);
                Assert.Contains("Worldhalla: started building world 'Joined' (test.riverheim) early, while the game loads.", log);
                Assert.Contains("Worldhalla: early build used (the world load waited ", log);

                // The same server now sends another world.
                Join(host);
                // uid -1 does not match the remembered world, so the early build is cancelled and
                // rebuilt: started + 4, cancelled + 1.
                Assert.Contains("the early build was for another world; building normally.", Added(() => Pregenerate(Arrives(-1))));
                Assert.Equal((started + 4, cancelled + 1), (WorldGenerationTask.Started, WorldGenerationTask.Cancelled));

                // A damaged line for another server starts nothing there, and is only reported.
                File.WriteAllLines(file, new[] { $"Socket/{host}x:2456\tBad\t1\t2\ttest.riverheim\t%%" }.Concat(File.ReadLines(file).ToArray()));
                // The join to that server only logs the FormatException; the counters stay
                // unchanged.
                Assert.Contains("early world build for this server not started (FormatException", Added(() => Join(host + "x")));
                Assert.Equal(started + 4, WorldGenerationTask.Started);
            }
            finally
            {
                // Puts back the ZNet instance, server mode and host that the joins changed.
                ZNet.instance = previous;
                ZNet.SetServer(false, false, false, "", "", null);
                ZNet.SetServerHost("");
            }
        }

        [Fact]
        public void RefusedWhenWorldhallaDoesNotBuildInPregenerate()
        {
            MethodInfo pregenerate = AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.Pregenerate));
            // Finds the prefix that Worldhalla's own Harmony id placed on Pregenerate.
            MethodInfo prefix = Harmony.GetPatchInfo(pregenerate).Prefixes.Single(p => p.owner == RiverheimLoadFix.WorldhallaGuid).PatchMethod;
            var worldhalla = new Harmony(RiverheimLoadFix.WorldhallaGuid);
            worldhalla.Unpatch(pregenerate, prefix);
            try
            {
                // With that prefix gone, ApplyHeadStart returns this reason instead of patching.
                Assert.Equal("Worldhalla no longer builds its worlds in WorldGenerator.Pregenerate",
                    RiverheimLoadFix.ApplyHeadStart(new Harmony("x.test"), BepInEx.Logging.Logger.CreateLogSource(Plugin.Name)));
            }
            finally
            {
                // Restores Worldhalla's prefix so later tests still see it.
                worldhalla.Patch(pregenerate, prefix: new HarmonyMethod(prefix));
            }
        }
    }
}
