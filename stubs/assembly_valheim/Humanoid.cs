// Stand-in for the game's humanoid creatures (Humanoid).
using System.Runtime.CompilerServices;

/// <summary>
/// Equipping only flags an inventory item, unlike the game, which also fills its slot.
/// </summary>
public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_shoulderItem;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_shoulderItem == item) m_shoulderItem = null;
        item.m_equipped = false;
    }
}
