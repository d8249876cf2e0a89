// Stand-in for the AzuExtendedPlayerInventory mod's vanity lookups (AzuEPI.Game.Panels.Vanity).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AzuEPI.Game.Panels.Vanity
{
    // The look chosen for an item kind in a custom slot, one per kind, kept for the session.
    public class CustomSlotVanity
    {
        static readonly Dictionary<ItemDrop.ItemData.SharedData, CustomSlotVanity> _byShared =
            new Dictionary<ItemDrop.ItemData.SharedData, CustomSlotVanity>();

        public ItemDrop.ItemData.SharedData Shared;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CustomSlotVanity ForItem(ItemDrop.ItemData item)
        {
            if (!_byShared.TryGetValue(item.m_shared, out CustomSlotVanity vanity))
                _byShared[item.m_shared] = vanity = new CustomSlotVanity { Shared = item.m_shared };
            return vanity;
        }
    }

    // The look chosen for a weapon kind, one per kind, kept for the session.
    public class WeaponVanity
    {
        static readonly Dictionary<ItemDrop.ItemData.SharedData, WeaponVanity> _byShared =
            new Dictionary<ItemDrop.ItemData.SharedData, WeaponVanity>();

        public ItemDrop.ItemData.SharedData Shared;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static WeaponVanity GetOrAdd(ItemDrop.ItemData.SharedData shared)
        {
            if (!_byShared.TryGetValue(shared, out WeaponVanity vanity))
                _byShared[shared] = vanity = new WeaponVanity { Shared = shared };
            return vanity;
        }
    }
}
