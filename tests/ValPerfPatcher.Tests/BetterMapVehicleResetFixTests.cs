/*
 * Checks that starting a world clears BetterMap's static maps of tracked and wanted vehicles, so
 * boats and carts of the previous world do not carry over.
 */
using BetterMap.Scripts.Vehicles;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class BetterMapVehicleResetFixTests
    {
        public BetterMapVehicleResetFixTests(Game game)
        {
        }

        [Fact]
        public void BoatsOfTheLastWorldAreForgottenWhenAWorldStarts()
        {
            VehicleTracker._tracked[new ZDOID(1, 1)] = new VehicleTracker.Vehicle { prefabName = "Karve" };
            VehicleTracker._tracked[new ZDOID(1, 2)] = new VehicleTracker.Vehicle { prefabName = "Cart" };
            VehicleTracker._wanted[new ZDOID(1, 3)] = "VikingShip";
            global::Game instance = global::Game.instance;
            var game = new GameObject("game").AddComponent<global::Game>();
            // The previous instance is put back so adding a Game changes nothing for other tests;
            // only the explicit Start below matters.
            global::Game.instance = instance;
            game.Start();
            Assert.Empty(VehicleTracker._tracked);
            Assert.Empty(VehicleTracker._wanted);
        }
    }
}
