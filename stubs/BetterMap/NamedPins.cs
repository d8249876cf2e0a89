// Stand-in for BetterMap's naming of trader pins and its hook on the game's location pin update (BetterMap.Scripts.Pins.NamedPins, NamedPinPatches).
using System.Runtime.CompilerServices;

namespace BetterMap.Scripts.Pins
{
    public static class NamedPins
    {
        // Every naming pass.
        public static int namingCount;

        /// <summary>Looks up every location on the map to name the trader pins.</summary>
        public static void NameLocationPins()
        {
            namingCount++;
        }
    }

    public static class NamedPinPatches
    {
        /// <summary>Runs after every Minimap.UpdateLocationPins, that is every frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Minimap_UpdateLocationPins_Postfix()
        {
            NamedPins.NameLocationPins();
        }
    }
}
