// Stand-in for the MultiUserChest mod: its plug-in and its slot-block records (MultiUserChest.InventoryBlock).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.6.0")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
    }

    public class InventoryBlock
    {
        public static Dictionary<Inventory, InventoryBlock> Blocks = new Dictionary<Inventory, InventoryBlock>();

        public HashSet<Vector2i> BlockedSlots = new HashSet<Vector2i>();

        // The record of an inventory; one is made and kept for good the first time it is asked for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static InventoryBlock Get(Inventory inventory)
        {
            if (!Blocks.TryGetValue(inventory, out InventoryBlock block))
                Blocks[inventory] = block = new InventoryBlock();
            return block;
        }
    }
}
