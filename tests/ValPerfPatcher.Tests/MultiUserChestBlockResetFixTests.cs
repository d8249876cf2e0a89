/*
 * Tests the inventory block cleanup. Once there are more than 64 records, a lookup drops every
 * record with no blocked slots, and starting a world clears them all. The shared static table is
 * emptied before each test.
 */
using MultiUserChest;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class MultiUserChestBlockResetFixTests
    {
        /// <summary>
        /// InventoryBlock.Blocks is static and shared across tests, so each test starts from an
        /// empty table.
        /// </summary>
        public MultiUserChestBlockResetFixTests(Game game) => InventoryBlock.Blocks.Clear();

        static void AddRecords(int count, int blocking)
        {
            for (int i = 0; i < count; i++)
            {
                var block = new InventoryBlock();
                // Only the first `blocking` records get a blocked slot; the rest count as unused.
                if (i < blocking) block.BlockedSlots.Add(new Vector2i(i, 0));
                InventoryBlock.Blocks[new Inventory()] = block;
            }
        }

        [Fact]
        public void UnusedRecordsGoPast64AndAllGoWhenAWorldStarts()
        {
            AddRecords(100, 30);
            // 100 records is over 64, so this lookup prunes the 70 unused ones: 30 blocking
            // records plus the one this call adds leaves 31.
            InventoryBlock.Get(new Inventory());
            Assert.Equal(31, InventoryBlock.Blocks.Count);

            new GameObject("game").AddComponent<global::Game>().Start();
            Assert.Empty(InventoryBlock.Blocks);
        }

        [Fact]
        public void UpTo64RecordsAreLeftAlone()
        {
            AddRecords(64, 0);
            // At exactly 64 nothing is pruned, so the lookup only adds its own record: 64 + 1 =
            // 65.
            InventoryBlock.Get(new Inventory());
            Assert.Equal(65, InventoryBlock.Blocks.Count);
        }
    }
}
