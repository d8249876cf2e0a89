// Stand-in for the AzuExtendedPlayerInventory mod's Adventure Backpacks compatibility check
// (AzuEPI.Game.Compatibility.AdvBackpacks.AdvBackpacksCompat).
using System.Runtime.CompilerServices;

namespace AzuEPI.Game.Compatibility.AdvBackpacks
{
    public static class AdvBackpacksCompat
    {
        // Counter of checks, for the tests.
        public static int Calls;

        // An item is a backpack when it carries the backpack mod's data or its name says so.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsBackpackItem(ItemDrop.ItemData item)
        {
            Calls++;
            if (item?.m_shared == null) return false;
            if (item.m_customData != null &&
                item.m_customData.ContainsKey("AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent"))
                return true;
            return item.m_shared.m_name.IndexOf("backpack", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
