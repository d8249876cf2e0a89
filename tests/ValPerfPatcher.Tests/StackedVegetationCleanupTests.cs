/*
 * Runs the optional stacked-plant cleanup against a ZDOMan, ZoneSystem and ZNetScene made for each
 * test. Entry registers a plant prefab with the scene and the zone's vegetation list. Copies loads
 * several ZDOs of it on nearly the same spot through ZNetScene.CreateObject. Pass moves Time.time
 * forward and runs ZNetScene.Update, where the cleanup postfix removes extra copies. The tests
 * check which copies survive, the log lines, and the limit of 50 removals per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValPerfPatcher.Tests
{
    /// <summary>The fix is off by default: each test switches it on as Plugin.Start applies it, and off again after.</summary>
    [Collection("game")]
    public sealed class StackedVegetationCleanupTests : IDisposable
    {
        /// <summary>
        /// Static so the clock keeps rising across the instances xUnit makes for each test. Pass
        /// only ever moves it forward.
        /// </summary>
        static float _now = 50000f;
        readonly Game _game;
        readonly Harmony _harmony = new Harmony(Plugin.Guid);
        /// <summary>
        /// The singletons found at construction are saved beside the new ones and put back by
        /// Dispose.
        /// </summary>
        readonly ZDOMan _zdos, _oldZdos = ZDOMan.instance;
        readonly ZoneSystem _zones, _oldZones = ZoneSystem.instance;
        readonly ZNetScene _scene, _oldScene = ZNetScene.instance;
        readonly global::Game _oldGame = global::Game.instance;
        readonly float _oldTime = Time.time;

        public StackedVegetationCleanupTests(Game game)
        {
            _game = game;
            _zdos = new ZDOMan();
            ZoneSystem.instance = _zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            _scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            // Patches the same way Plugin.Start does; Apply must return null here.
            Assert.Null(StackedVegetationCleanup.Apply(_harmony, BepInEx.Logging.Logger.CreateLogSource(Plugin.Name)));
        }

        public void Dispose()
        {
            // Leaving the world drops what the fix kept for it.
            new GameObject("Game").AddComponent<global::Game>().Shutdown();
            // Each postfix is removed from its own target, so only these patches go and any others
            // under the same Harmony id stay.
            _harmony.Unpatch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateObject)), AccessTools.Method(typeof(StackedVegetationCleanup), "CreatePostfix"));
            _harmony.Unpatch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Update)), AccessTools.Method(typeof(StackedVegetationCleanup), "UpdatePostfix"));
            _harmony.Unpatch(AccessTools.Method(typeof(global::Game), nameof(global::Game.Shutdown)), AccessTools.Method(typeof(StackedVegetationCleanup), "Clear"));
            // Changed is a static set. The entries this test's zone list put there are taken out
            // so the next test starts without them.
            StackedVegetationFix.Changed.ExceptWith(_zones.m_vegetation);
            (ZDOMan.instance, ZoneSystem.instance, ZNetScene.instance, global::Game.instance, Time.time) = (_oldZdos, _oldZones, _oldScene, _oldGame, _oldTime);
        }

        ZoneSystem.ZoneVegetation Entry(string prefab, int max, float radius, Type component = null)
        {
            var go = new GameObject(prefab);
            if (component != null) go.AddComponent(component);
            _scene.m_prefabs.Add(go);
            // Group size 1 to max with the given radius: a max above 1 with radius 0 is what the
            // cleanup treats as stacked.
            var entry = new ZoneSystem.ZoneVegetation { m_name = prefab, m_prefab = go, m_groupSizeMin = 1, m_groupSizeMax = max, m_groupRadius = radius };
            _zones.m_vegetation.Add(entry);
            return entry;
        }

        // Copies of one plant loaded on one spot, the first one as the world placed it.
        List<ZDO> Copies(string prefab, float x, int count, Action<ZDO> second = null)
        {
            var copies = new List<ZDO>();
            for (int i = 0; i < count; i++)
            {
                // Odd-numbered copies sit 0.002 m to the side. For example, count 3 gives x, x +
                // 0.002, x, so all the copies share one spot.
                ZDO zdo = _zdos.CreateNewZDO(new Vector3(x + i % 2 * 0.002f, 31f, 5f), prefab.GetStableHashCode());
                // The hook runs on the second copy before it is loaded, for example to mark it as
                // built or as owned elsewhere.
                if (i == 1) second?.Invoke(zdo);
                _scene.CreateObject(zdo);
                copies.Add(zdo);
            }
            return copies;
        }

        void Pass(float seconds = 100f)
        {
            // Pass adds to _now and assigns the result, so each call lands a fixed number of
            // seconds after the last.
            Time.time = _now += seconds;
            _scene.Update();
        }

        static int Left(List<ZDO> copies) => copies.Count(z => z.IsValid());

        [Fact]
        public void ExtraCopyOnASpotIsRemovedFromTheWorldAndOneStays()
        {
            int before = _game.Log.Length;
            Entry("ModWeed", 3, 0f);
            List<ZDO> weeds = Copies("ModWeed", 10f, 2);
            Pass();
            // The first copy the world placed stays; the second is invalid and gone from ZDOMan.
            Assert.True(weeds[0].IsValid());
            Assert.False(weeds[1].IsValid());
            Assert.Null(_zdos.GetZDO(weeds[1].m_uid));
            string log = _game.Log.Substring(before);
            Assert.Contains("World: stacked mod plants: watching 1 plants: ModWeed", log);
            Assert.Matches(@"World: stacked mod plants: \d+ extra copies removed so far this session\.", log);
        }

        [Fact]
        public void OnlyCopiesOwnedHereOfStackedModPlantsGoNeverBuiltOrPickedOrTheGames()
        {
            var locations = new GameObject("LocationList").AddComponent<LocationList>();
            // GameBush is listed in LocationList, so it counts as the game's own plant.
            locations.m_vegetation.Add(Entry("GameBush", 3, 0f));
            Entry("ModRock", 3, 2f);
            Entry("ModBerry", 3, 0f, typeof(Pickable));
            Entry("ModHut", 3, 0f, typeof(Piece));
            ZoneSystem.ZoneVegetation weed = Entry("ModWeed", 3, 0f);
            try
            {
                // New areas get one per group; the copies saved before still go.
                _zones.PlaceVegetation(Vector3.zero, 1, new List<ZDO>());
                // m_groupSizeMax set to 1 shows the placement change ran before the copies below
                // are loaded.
                Assert.Equal(1, weed.m_groupSizeMax);

                // Spread-out (radius 2), pickable, built-piece and game plants keep both copies,
                // as does a weed whose second copy has a creator set.
                var kept = new[] { "GameBush", "ModRock", "ModBerry", "ModHut" }.Select((p, i) => Copies(p, i * 10f, 2)).ToList();
                kept.Add(Copies("ModWeed", 50f, 2, z => z.Set(ZDOVars.s_creator, 12L)));
                // The second copy is owned by session 2, not this one, so it is left until it is
                // owned here.
                List<ZDO> notOwned = Copies("ModWeed", 60f, 2, z => z.SetOwner(2L));
                List<ZDO> firstGone = Copies("ModWeed", 70f, 2), extraGone = Copies("ModWeed", 80f, 2);
                // With the first copy gone, the lone second copy stays. With the extra one gone,
                // the first stays. Either way one copy is left.
                _zdos.DestroyZDO(firstGone[0]);
                _zdos.DestroyZDO(extraGone[1]);
                // CreateObject returns null for a prefab the scene doesn't have, and the Pass
                // after it still runs.
                Assert.Null(_scene.CreateObject(_zdos.CreateNewZDO(new Vector3(90f, 31f, 5f), "Unknown".GetStableHashCode())));
                Pass();
                Assert.All(kept, copies => Assert.Equal(2, Left(copies)));
                Assert.Equal((2, 1, 1), (Left(notOwned), Left(firstGone), Left(extraGone)));

                // Once owned here, the extra copy goes on the next pass, while firstGone's single
                // copy still stays.
                notOwned[1].SetOwner(ZDOMan.GetSessionID());
                Pass();
                Assert.Equal((1, 1), (Left(notOwned), Left(firstGone)));
            }
            finally
            {
                Object.Destroy(locations.gameObject);
            }
        }

        [Fact]
        public void AtMost50CopiesGoEachSecond()
        {
            Entry("ModSeaweed", 4, 0f);
            // 61 copies on one spot, so there are 60 extras.
            List<ZDO> seaweed = Copies("ModSeaweed", 100f, 61);
            Pass();
            // 50 go on the first pass: 61 − 50 = 11.
            Assert.Equal(11, Left(seaweed));
            Pass(0.5f);
            // Half a second later the limit still holds and none go.
            Assert.Equal(11, Left(seaweed));
            Pass(0.5f);
            // A full second after the first removals, the last 10 extras go and one copy stays.
            Assert.Equal(1, Left(seaweed));
        }
    }
}
