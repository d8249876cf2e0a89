/*
 * Checks when SetVisible hides a sea creature that another peer owns and that has stayed still
 * above its swimming depth for 3 seconds. Such a creature must be hidden. Creatures owned here,
 * moved, tamed, land creatures, creatures deep enough and creatures out of the water stay shown.
 * ShowsLater builds one creature from these flags and returns whether its renderer is on.
 */
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class StuckSeaCreatureHideFixTests
    {
        public StuckSeaCreatureHideFixTests(Game game)
        {
        }

        // Another player's sea creature swimming 2 m deep in water at 30, shown at t = 0; whether it shows at t = 3 (and once it has moved).
        static bool ShowsLater(IceScene scene, float dx, float y, bool own = false, bool tamed = false, bool sea = true,
            float liquid = 30f, bool moved = false)
        {
            GameObject go = scene.Make("Serpent(Clone)", dx, y, typeof(ZNetView), typeof(MonsterAI), typeof(MeshRenderer), typeof(Character));
            var ai = go.GetComponent<MonsterAI>();
            ai.m_avoidWater = false;
            // avoidLand marks a sea creature. With sea false it is a land creature and is never
            // hidden.
            ai.m_avoidLand = sea;
            var c = go.GetComponent<Character>();
            c.m_tamed = tamed;
            c.m_liquidLevel = liquid;
            // Owner set to 2, a peer other than this one, unless own is true.
            if (!own) c.m_nview.GetZDO().SetOwner(2);
            Time.time = 100f;
            c.SetVisible(true);
            Time.time = 103f;
            c.SetVisible(true);
            if (moved)
            {
                // Raising DataRevision marks the ZDO as changed, which counts as the creature
                // having moved.
                c.m_nview.GetZDO().DataRevision++;
                c.SetVisible(true);
            }
            return go.GetComponent<MeshRenderer>().enabled;
        }

        [Fact]
        public void StillSeaCreatureAboveItsDepthIsHidden()
        {
            using var scene = new IceScene(12000f);
            Assert.False(ShowsLater(scene, 0f, 30f));
        }

        [Fact]
        public void OwnMovingTamedLandAndSwimmingCreaturesShow()
        {
            using var scene = new IceScene(12100f);
            Assert.True(ShowsLater(scene, 0f, 30f, own: true));
            // Each call builds a new creature, so repeating the same spot is fine.
            Assert.True(ShowsLater(scene, 0f, 30f, moved: true));
            Assert.True(ShowsLater(scene, 0f, 30f, tamed: true));
            Assert.True(ShowsLater(scene, 0f, 30f, sea: false));
            // With water at 30, 28.75 is still deep enough to show, while 28.8 is hidden.
            Assert.True(ShowsLater(scene, 0f, 28.75f));
            Assert.False(ShowsLater(scene, 0f, 28.8f));
            // Out of the water: no liquid level.
            Assert.True(ShowsLater(scene, 0f, 30f, liquid: -10000f));
        }
    }
}
