// Stand-in for the game's inventory (Inventory).
using System.Collections.Generic;

/// <summary>
/// Save writes only each item's name and equipped flag, where the game stores more per item.
/// </summary>
public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>A new list of the equipped items on every call.</summary>
    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var equipped = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_equipped) equipped.Add(item);
        return equipped;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_equipped);
        }
    }
}
