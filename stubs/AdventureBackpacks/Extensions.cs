// Stand-in for the Adventure Backpacks mod's extension methods (AdventureBackpacks.Extensions).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AdventureBackpacks.Extensions
{
    public static class ItemDataExtensions
    {
        // The item names of the mod's backpacks.
        public static readonly List<string> BackpackNames = new List<string>
        {
            "BackpackSmall", "BackpackMedium", "BackpackLarge",
        };

        // Counter of checks, for the tests.
        public static int Calls;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsBackpack(this ItemDrop.ItemData item)
        {
            Calls++;
            if (item?.m_shared == null) return false;
            // An item carrying the mod's backpack data, under its current or older name, is a backpack.
            if (item.m_customData != null &&
                (item.m_customData.ContainsKey("AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent") ||
                 item.m_customData.ContainsKey("JotunnBackpacks#JotunnBackpacks.BackpackComponent")))
                return true;
            foreach (string name in BackpackNames)
                if (item.m_shared.m_name == name) return true;
            return false;
        }
    }

    public static class PlayerExtensions
    {
        // Counter of checks, for the tests.
        public static int Calls;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsBackpackEquipped(this Player player)
        {
            Calls++;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
                if (item.IsBackpack()) return true;
            return false;
        }
    }
}
