// Stand-in for AutomaticFuel's helpers: the torch switch key (AutomaticFuel.TastyUtils).
using System.Runtime.CompilerServices;

namespace AutomaticFuel
{
    public static class TastyUtils
    {
        // The ZDO key of a fire's switched-off state.
        public static int fireplaceOffHash = 0x2F1A7C31;

        // Every switch made, and the last message shown.
        public static int toggleCount;
        public static string lastMessage;

        /// <summary>Switches the fire on or off; only the fire's owner may.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ToggleFireplaceMode(Fireplace fireplace)
        {
            ZNetView nview = fireplace.GetComponent<ZNetView>();
            if (!nview.IsOwner())
            {
                lastMessage = "Cannot toggle (not owner)";
                return;
            }
            ZDO zdo = nview.GetZDO();
            bool off = !zdo.GetBool(fireplaceOffHash);
            zdo.Set(fireplaceOffHash, off);
            toggleCount++;
            lastMessage = off ? "Fire switched off" : "Fire switched on";
        }
    }
}
