// Stand-in for the TargetPortal mod: its plug-in and its portal map (TargetPortal.Map).
using System.Collections.Generic;
using BepInEx;

namespace TargetPortal
{
    [BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.1.0")]
    public class TargetPortalPlugin : BaseUnityPlugin
    {
    }

    public static class Map
    {
        // Open while the player picks a portal to travel to; its portal icons are then on the map.
        public static bool PortalMapOpen;
        public static List<Minimap.PinData> PortalPins = new List<Minimap.PinData>();
    }
}
