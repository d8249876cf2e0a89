/*
 * Checks when Fish.SetVisible hides a fish owned by another peer that has sat still above the
 * water for 3 seconds. Such a fish must be hidden. Fish owned here, fish that moved, fish low
 * enough in the water and fish resting on a vehicle deck stay shown. ShowsLater builds each fish
 * and reports whether its renderer is still on.
 */
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class StuckFishHideFixTests
    {
        public StuckFishHideFixTests(Game game)
        {
        }

        // Another player's fish (0.3 tall) at (x, y) in water at 30, shown at t = 0; whether it shows at t = 3 (and once it has moved).
        static bool ShowsLater(IceScene scene, float dx, float y, bool own = false, float inWater = 30f, bool moved = false)
        {
            Fish fish = scene.Make("Fish1(Clone)", dx, y, typeof(ZNetView), typeof(MeshRenderer), typeof(Fish)).GetComponent<Fish>();
            fish.m_height = 0.3f;
            fish.m_inWater = inWater;
            // Owner set to 2, a peer other than this one, unless own is true.
            if (!own) fish.m_nview.GetZDO().SetOwner(2);
            // Two calls 3 s apart: the first sees the fish, and the second decides after it has
            // stayed still.
            Time.time = 100f;
            fish.SetVisible(true);
            Time.time = 103f;
            fish.SetVisible(true);
            if (moved)
            {
                // Raising DataRevision marks the ZDO as changed, which counts as the fish having
                // moved.
                fish.m_nview.GetZDO().DataRevision++;
                fish.SetVisible(true);
            }
            return fish.GetComponent<MeshRenderer>().enabled;
        }

        [Fact]
        public void StillFishAboveTheWaterIsHidden()
        {
            using var scene = new IceScene(11000f);
            Assert.False(ShowsLater(scene, 0f, 31f));
        }

        [Fact]
        public void OwnMovingSwimmingAndLyingFishShow()
        {
            using var scene = new IceScene(11100f);
            Assert.True(ShowsLater(scene, 0f, 31f, own: true));
            Assert.True(ShowsLater(scene, 2f, 31f, moved: true));
            // 30.7 with water at 30 still counts as in the water.
            Assert.True(ShowsLater(scene, 4f, 30.7f));
            // No water known: up to the highest waves (30 + 3) counts as in it.
            Assert.True(ShowsLater(scene, 6f, 33.5f, inWater: -10000f));
            Assert.False(ShowsLater(scene, 8f, 34f, inWater: -10000f));
            GameObject deck = scene.Make("deck", 10f, 30.5f, typeof(BoxCollider));
            deck.layer = LayerMask.NameToLayer("vehicle");
            // A collider on the vehicle layer under the fish counts as something it rests on, so
            // it shows 1.5 m above the water.
            Assert.True(ShowsLater(scene, 10f, 31.5f));
        }
    }
}
