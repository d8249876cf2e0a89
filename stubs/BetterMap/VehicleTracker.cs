// Stand-in for BetterMap's tracker of boats and carts on the map (BetterMap.Scripts.Vehicles.VehicleTracker).
using System.Collections.Generic;

namespace BetterMap.Scripts.Vehicles
{
    public static class VehicleTracker
    {
        public class Vehicle
        {
            public string prefabName;
        }

        // The vehicles shown on the map, and those still to be found, by their object id in this world session.
        public static Dictionary<ZDOID, Vehicle> _tracked = new Dictionary<ZDOID, Vehicle>();
        public static Dictionary<ZDOID, string> _wanted = new Dictionary<ZDOID, string>();
    }
}
