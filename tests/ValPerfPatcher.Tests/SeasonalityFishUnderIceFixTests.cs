/*
 * Tests creatures and fish in Seasonality's frozen water. IceScene builds a FrozenZones zone over
 * a WaterVolume at level 30 and undoes its changes on dispose. Sea creatures get a water level low
 * enough to swim wholly under the ice. Fish do not jump or stay at the ice, and a creature found
 * on the ice is put back under with its ripples hidden. Tamed creatures, creatures that avoid
 * water, creatures named in the setting, other liquids and thawed water keep the game's level of
 * 30.
 */
using System;
using System.Collections.Generic;
using Seasonality;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValPerfPatcher.Tests
{
    /// <summary>
    /// A frozen water area of Seasonality at x (water level 30), and the objects a test makes there; all are destroyed,
    /// and the zone system, the time and the season put back, when it is disposed.
    /// </summary>
    sealed class IceScene : IDisposable
    {
        readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// ZoneSystem.instance, Time.time and the season are global, so their values at
        /// construction are kept for Dispose.
        /// </summary>
        readonly ZoneSystem _zoneSystem = ZoneSystem.instance;
        readonly float _time = Time.time;
        public readonly float X;
        public readonly WaterVolume Water;
        public readonly FrozenZones Zone;

        public IceScene(float x)
        {
            X = x;
            // A fresh ZoneSystem is installed before the zone is made.
            ZoneSystem.instance = Make("zone system", 0f, 0f, typeof(ZoneSystem)).GetComponent<ZoneSystem>();
            GameObject zone = Make("zone", 0f, 0f);
            Water = Make("water", 0f, 30f, typeof(WaterVolume)).GetComponent<WaterVolume>();
            Water.transform.SetParent(zone.transform);
            // FrozenZones is added last, once the water is a child of the zone object.
            Zone = zone.AddComponent<FrozenZones>();
        }

        /// <summary>A new object at (X + dx, y, 0) with these components, made in this order.</summary>
        public GameObject Make(string name, float dx, float y, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.position = new Vector3(X + dx, y, 0f);
            // Every made object is kept so Dispose can destroy it.
            _made.Add(go);
            return go;
        }

        public void Dispose()
        {
            foreach (GameObject go in _made) Object.Destroy(go);
            ZoneSystem.instance = _zoneSystem;
            Time.time = _time;
            // Winter is the season the tests expect on entry; it is only set when a test has
            // changed it.
            if (Configs.m_season.Value != Season.Winter) Configs.m_season.Value = Season.Winter;
        }
    }

    [Collection("game")]
    public sealed class SeasonalityFishUnderIceFixTests
    {
        public SeasonalityFishUnderIceFixTests(Game game)
        {
        }

        // A sea creature 3.4 m tall (fins included) above its pivot, swimming 2 m deep.
        static Character Creature(IceScene scene, string name, float dx, float y)
        {
            GameObject go = scene.Make(name, dx, y, typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider),
                typeof(MonsterAI), typeof(MeshRenderer), typeof(Character));
            // False marks a creature that does not avoid water; the land creature in a later test
            // sets it to true.
            go.GetComponent<MonsterAI>().m_avoidWater = false;
            // Bounds centred 1.7 m up with height 3.4, so the top is 3.4 m above the pivot.
            go.GetComponent<MeshRenderer>().localBounds = new Bounds(new Vector3(0f, 1.7f, 0f), new Vector3(1f, 3.4f, 1f));
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Sets the liquid at level 30 (the scene's water unless another component is given) and
        /// returns the level the character took.
        /// </summary>
        static float SwimLevel(Character c, IceScene scene, Component liquid = null)
        {
            c.SetLiquidLevel(30f, LiquidType.Water, liquid ?? scene.Water);
            return c.m_waterLevel;
        }

        [Fact]
        public void SeaCreatureSwimsFullyUnderFrozenWater()
        {
            using var scene = new IceScene(6000f);
            // 30 - 3.4 (its top) - 0.3 + 2 (its swim depth)
            Assert.Equal(28.3f, SwimLevel(Creature(scene, "Serpent(Clone)", 0f, 28f), scene), 3);
        }

        [Fact]
        public void FishNeitherJumpNorStayAtTheIce()
        {
            using var scene = new IceScene(6100f);
            // A fish 0.2 m above level 30, at the ice.
            Fish fish = scene.Make("Fish1(Clone)", 0f, 30.2f, typeof(ZNetView), typeof(Rigidbody), typeof(Fish)).GetComponent<Fish>();
            fish.ConsiderJump(0.02f);
            Assert.False(fish.m_isJumping);

            // Next to the ice, it picks a waypoint 1 m under the ice (30 - 1 - 0.2) and is put there itself.
            fish.CustomFixedUpdate(0.02f);
            Assert.Equal(28.8f, fish.m_waypoint.y, 3);
            Assert.Equal(28.8f, fish.transform.position.y, 3);
            // The waypoint is dropped after the fish is moved there.
            Assert.False(fish.m_haveWaypoint);

            // A fish a player has put down on the ice stays there.
            Fish caught = scene.Make("Fish2(Clone)", 10f, 30.2f, typeof(ZNetView), typeof(ItemDrop), typeof(Fish)).GetComponent<Fish>();
            // Marks the fish as an item a player has handled.
            caught.m_itemDrop.m_itemData.m_pickedUp = true;
            caught.CustomFixedUpdate(0.02f);
            Assert.Equal(30.2f, caught.transform.position.y, 3);
        }

        [Fact]
        public void SeaCreatureOnTheIceIsPutBackUnderWithoutRipples()
        {
            using var scene = new IceScene(6200f);
            // A serpent whose pivot sits at the ice, level 30.
            Character serpent = Creature(scene, "Serpent(Clone)", 0f, 30f);
            GameObject ripple = scene.Make("ripple", 0f, 30f);
            serpent.m_waterEffects_instances = new[] { ripple };
            SwimLevel(serpent, scene);

            serpent.CustomFixedUpdate(0.02f);
            // It is now standing on the zone's ice surface collider.
            Assert.Same(scene.Zone.m_surfaceCollider, serpent.m_lastGroundCollider);
            // 30 − 3.4 − 0.3 = 26.3, which puts its top below the ice.
            Assert.Equal(30f - 3.4f - 0.3f, serpent.transform.position.y, 3);
            // Its ripple effect is turned off while under the ice.
            Assert.False(ripple.activeSelf);
        }

        [Fact]
        public void TamedListedAndOtherCreaturesAndOtherLiquidsAreLeftAlone()
        {
            using var scene = new IceScene(6300f);
            Character tamed = Creature(scene, "Serpent(Clone)", 0f, 28f);
            tamed.m_tamed = true;
            Character land = Creature(scene, "Boar(Clone)", 5f, 28f);
            land.GetComponent<MonsterAI>().m_avoidWater = true;
            Assert.Equal(30f, SwimLevel(tamed, scene));
            Assert.Equal(30f, SwimLevel(land, scene));
            // Neck is left alone under the default setting; the setting test below shows it dives
            // once it is not listed.
            Assert.Equal(30f, SwimLevel(Creature(scene, "Neck(Clone)", 10f, 28f), scene));
            // A liquid object that is not a water volume.
            Assert.Equal(30f, SwimLevel(Creature(scene, "Serpent(Clone)", 15f, 28f), scene, scene.Zone));
        }

        [Fact]
        public void ThawedWaterChangesNothing()
        {
            using var scene = new IceScene(6400f);
            Character serpent = Creature(scene, "Serpent(Clone)", 0f, 28f);
            GameObject ripple = scene.Make("ripple", 0f, 30f);
            // One the game has turned off itself.
            GameObject off = scene.Make("ripple off", 0f, 30f);
            off.SetActive(false);
            serpent.m_waterEffects_instances = new[] { ripple, off };
            SwimLevel(serpent, scene);
            // On frozen water the ripple is hidden.
            serpent.UpdateContinousEffects();
            Assert.False(ripple.activeSelf);

            // After the thaw, the ripple hidden on the ice shows again and the other stays off.
            Configs.m_season.Value = Season.Summer;
            Assert.Equal(30f, SwimLevel(serpent, scene));
            serpent.UpdateContinousEffects();
            Assert.True(ripple.activeSelf);
            Assert.False(off.activeSelf);

            // With the water thawed, a fish at the same height as before does jump.
            Fish fish = scene.Make("Fish1(Clone)", 10f, 30.2f, typeof(ZNetView), typeof(Fish)).GetComponent<Fish>();
            fish.ConsiderJump(0.02f);
            Assert.True(fish.m_isJumping);
        }

        [Fact]
        public void LeftAloneCreaturesFollowTheSetting()
        {
            // Reads the config entry by its key; its old value is put back in finally.
            var config = Game.Setting("Creatures left alone by the ice fix");
            object old = config.BoxedValue;
            using var scene = new IceScene(6500f);
            try
            {
                // The blank entry and spaces are ignored, and "serpent" matches "Serpent(Clone)".
                config.BoxedValue = " , serpent,";
                Assert.Equal(30f, SwimLevel(Creature(scene, "Serpent(Clone)", 0f, 28f), scene));
                // Neck is no longer listed, so it dives to the under-ice level of 28.3.
                Assert.Equal(28.3f, SwimLevel(Creature(scene, "Neck(Clone)", 5f, 28f), scene), 3);
            }
            finally
            {
                config.BoxedValue = old;
            }
        }
    }
}
