/*
 * Checks the speed limit that the LongshipUpgrades mod puts on a longship with its mast removed. A
 * VikingShip going forward is held to Slow without the mod's IsControlled check running. Other
 * prefabs, a ship that still has its mast, a ship going Back and a ship with no network view keep
 * their speed. Limit builds the ship, writes the prefab hash and the mast flag into its ZDO, and
 * runs the prefix once.
 */
using LongshipUpgrades;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class LongshipUpgradesShipCheckFixTests
    {
        public LongshipUpgradesShipCheckFixTests(Game game)
        {
        }

        // A ship of the prefab named, at the speed given, with its mast removed or not; returns its speed after the
        // mod's speed limit ran on it.
        static Ship.Speed Limit(string prefab, Ship.Speed speed, bool mastRemoved = true, bool view = true)
        {
            var ship = new GameObject(prefab + "(Clone)").AddComponent<Ship>();
            if (view)
            {
                ship.m_nview = ship.gameObject.AddComponent<ZNetView>();
                // The object name carries "(Clone)" as a spawned one would, while the ZDO gets the
                // prefab's stable hash.
                ship.m_nview.GetZDO().SetPrefab(prefab.GetStableHashCode());
                ship.m_nview.GetZDO().Set(LongshipCustomizableParts.s_mastRemoved, mastRemoved);
            }
            ship.m_speed = speed;
            LongshipUpgrades.LongshipUpgrades.Ship_UpdateControlls_SpeedLimitWithoutMast.Prefix(ship);
            return ship.m_speed;
        }

        [Fact]
        public void LongshipWithoutMastIsSlowedWithoutTheNameCheck()
        {
            int checks = LongshipUpgrades.LongshipUpgrades.isControlledCount;
            Assert.Equal(Ship.Speed.Slow, Limit("VikingShip", Ship.Speed.Full));
            Assert.Equal(Ship.Speed.Slow, Limit("VikingShip", Ship.Speed.Half));
            // The unchanged count shows the check was never called.
            Assert.Equal(checks, LongshipUpgrades.LongshipUpgrades.isControlledCount);
        }

        [Fact]
        public void OtherShipsMastOarsOrNoViewKeepTheirSpeed()
        {
            Assert.Equal(Ship.Speed.Full, Limit("Karve", Ship.Speed.Full));
            Assert.Equal(Ship.Speed.Full, Limit("VikingShip", Ship.Speed.Full, mastRemoved: false));
            // Back is not a forward speed, so it is left as it is.
            Assert.Equal(Ship.Speed.Back, Limit("VikingShip", Ship.Speed.Back));
            Assert.Equal(Ship.Speed.Full, Limit("VikingShip", Ship.Speed.Full, view: false));
        }
    }
}
