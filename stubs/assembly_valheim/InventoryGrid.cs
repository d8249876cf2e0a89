// Stand-in for the game's inventory grid panel (InventoryGrid).
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    // Each child of the root is one slot.
    public Transform m_gridRoot;
    public Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // The game redraws every slot here; the stand-in has nothing to draw. Mods patch this.
    }
}
