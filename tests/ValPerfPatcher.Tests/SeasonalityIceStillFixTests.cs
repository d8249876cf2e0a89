/*
 * Tests ice pieces against the frozen water floor. A synced, non-kinematic SeasonalIce body is
 * pushed out gently and passes through the floor. Shore ice keeps ignoring the floor across
 * refreezes and for zones made after it. Kinematic pieces, pieces with no ZDO and triggers are
 * left unchanged.
 */
using Seasonality;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class SeasonalityIceStillFixTests
    {
        public SeasonalityIceStillFixTests(Game game)
        {
        }

        /// <summary>
        /// Makes an ice piece at the water level of 30, dx metres along.
        /// </summary>
        static GameObject Ice(IceScene scene, float dx, params System.Type[] components) =>
            scene.Make("ice", dx, 30f, components);

        [Fact]
        public void IcebergPassesThroughTheIceFloorAndIsPushedGently()
        {
            using var scene = new IceScene(7000f);
            GameObject ice = Ice(scene, 0f, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(SeasonalIce));
            // Lowered to 1; the untouched pieces below keep 10.
            Assert.Equal(1f, ice.GetComponent<Rigidbody>().maxDepenetrationVelocity);
            Assert.True(Physics.GetIgnoreCollision(ice.GetComponent<BoxCollider>(), scene.Zone.m_surfaceCollider));
        }

        [Fact]
        public void ShoreIceKeepsIgnoringTheFloorAfterAThawAndOfLaterZones()
        {
            using var scene = new IceScene(7100f);
            GameObject rock = Ice(scene, 0f, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(SeasonalIceMineRock));
            // With the rock removed from m_instances, the ignores below still have to hold.
            SeasonalIceMineRock.m_instances.Remove(rock.GetComponent<SeasonalIceMineRock>());
            var box = rock.GetComponent<BoxCollider>();
            scene.Zone.ThawWater();
            // A thaw lifts the ignore, and refreezing sets it again.
            Assert.False(Physics.GetIgnoreCollision(box, scene.Zone.m_surfaceCollider));
            scene.Zone.FreezeWater();
            Assert.True(Physics.GetIgnoreCollision(box, scene.Zone.m_surfaceCollider));

            // A water area that appears after the piece.
            GameObject zone = scene.Make("zone 2", 64f, 0f);
            // A second water zone 64 m away, made after the rock.
            scene.Make("water 2", 64f, 30f, typeof(WaterVolume)).transform.SetParent(zone.transform);
            Assert.True(Physics.GetIgnoreCollision(box, zone.AddComponent<FrozenZones>().m_surfaceCollider));
        }

        [Fact]
        public void KinematicAndUnsyncedPiecesAndTriggersAreLeftAlone()
        {
            using var scene = new IceScene(7200f);
            GameObject still = Ice(scene, 0f, typeof(ZNetView), typeof(Rigidbody));
            still.GetComponent<Rigidbody>().isKinematic = true;
            // SeasonalIce is added after the body is made kinematic, so it sees that state when it
            // is added.
            still.AddComponent<SeasonalIce>();
            Assert.Equal(10f, still.GetComponent<Rigidbody>().maxDepenetrationVelocity);

            // A piece with no ZDO, e.g. a placement preview.
            GameObject preview = Ice(scene, 5f, typeof(ZNetView), typeof(Rigidbody));
            preview.GetComponent<ZNetView>().m_zdo = null;
            preview.AddComponent<SeasonalIce>();
            Assert.Equal(10f, preview.GetComponent<Rigidbody>().maxDepenetrationVelocity);

            GameObject trigger = Ice(scene, 10f, typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider));
            trigger.GetComponent<BoxCollider>().isTrigger = true;
            trigger.AddComponent<SeasonalIce>();
            // A trigger collider does not get an ignore with the ice floor.
            Assert.False(Physics.GetIgnoreCollision(trigger.GetComponent<BoxCollider>(), scene.Zone.m_surfaceCollider));
        }
    }
}
