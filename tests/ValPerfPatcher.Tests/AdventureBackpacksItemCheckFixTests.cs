/*
 * Checks a patch on AdventureBackpacks' IsBackpack and IsBackpackEquipped that remembers the
 * answer per item type (the shared data), counting how often the mod's own item check and list
 * walk still run. With puts in a local player, reads the mod's call counter before and after, and
 * always puts the previous player back. Answers are kept only while a local player exists, never
 * for a null item, and are dropped on shutdown. Items carrying backpack data answer yes whatever
 * their type remembers.
 */
using AdventureBackpacks.Extensions;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    /// <summary>
    /// The "game" collection shares one Game fixture and runs its tests one at a time, which these
    /// tests need because they change static state.
    /// </summary>
    [Collection("game")]
    public sealed class AdventureBackpacksItemCheckFixTests
    {
        const string BackpackData = "AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent";

        /// <summary>
        /// Instance fields, so each test starts with item types for which nothing is remembered
        /// yet.
        /// </summary>
        readonly ItemDrop.ItemData.SharedData _sword = new ItemDrop.ItemData.SharedData { m_name = "Sword" };
        readonly ItemDrop.ItemData.SharedData _pack = new ItemDrop.ItemData.SharedData { m_name = "BackpackLarge" };

        public AdventureBackpacksItemCheckFixTests(Game game)
        {
        }

        static ItemDrop.ItemData Item(ItemDrop.ItemData.SharedData shared) => new ItemDrop.ItemData { m_shared = shared };

        // Runs check with the local player given; returns its answer and how often the mod's item check ran.
        static (T answer, int checks) With<T>(Player local, System.Func<T> check)
        {
            Player was = Player.m_localPlayer;
            Player.m_localPlayer = local;
            int calls = ItemDataExtensions.Calls;
            try
            {
                return (check(), ItemDataExtensions.Calls - calls);
            }
            finally
            {
                Player.m_localPlayer = was;
            }
        }

        static Player Me() => new GameObject("me").AddComponent<Player>();

        [Fact]
        public void TheAnswerPerItemTypeIsRemembered()
        {
            // Four calls but two checks: the second sword and the second pack reuse the answers
            // remembered for their types.
            Assert.Equal(((false, true, false, true), 2), With(Me(), () =>
                (Item(_sword).IsBackpack(), Item(_pack).IsBackpack(), Item(_sword).IsBackpack(), Item(_pack).IsBackpack())));
        }

        [Fact]
        public void BackpackDataAnswersYesAndNothingIsKeptWithoutAPlayerOrForANullItemOrAfterLeaving()
        {
            ItemDrop.ItemData marked = Item(_sword);
            marked.m_customData[BackpackData] = "";
            // One check: the first sword is checked and remembered as no, marked (same type) still
            // answers yes from its data, and the last sword reuses the no.
            Assert.Equal(((false, true, false), 1), With(Me(), () => (Item(_sword).IsBackpack(), marked.IsBackpack(), Item(_sword).IsBackpack())));
            // With no local player every call is checked, the null item included, so three checks.
            Assert.Equal(((true, true, false), 3), With(null, () => (Item(_pack).IsBackpack(), Item(_pack).IsBackpack(), ((ItemDrop.ItemData)null).IsBackpack())));
            new GameObject("game").AddComponent<global::Game>().Shutdown();
            // Shutdown dropped the sword's remembered no, so it is checked again.
            Assert.Equal((false, 1), With(Me(), () => Item(_sword).IsBackpack()));
        }

        [Fact]
        public void AnItemCarryingOlderBackpackDataGetsTheModsYesOnTheFirstAndLaterCalls()
        {
            var axe = new ItemDrop.ItemData.SharedData { m_name = "Axe" };
            ItemDrop.ItemData marked = Item(axe);
            marked.m_customData["JotunnBackpacks#JotunnBackpacks.BackpackComponent"] = "";
            // Only two checks across three calls, and marked answers yes both times although its
            // type holds a no.
            Assert.Equal(((true, false, true), 2), With(Me(), () => (marked.IsBackpack(), Item(axe).IsBackpack(), marked.IsBackpack())));
        }

        [Fact]
        public void EquippedBackpackIsFoundOnTheShoulderOrInTheInventoryWithoutTheModsListWalk()
        {
            Player me = Me();
            ItemDrop.ItemData pack = Item(_pack), sword = Item(_sword);
            // Another pack lies unequipped in the inventory, so carrying a pack alone must not
            // count.
            me.GetInventory().GetAllItems().AddRange(new[] { Item(_pack), sword, pack });
            int walks = PlayerExtensions.Calls;
            Assert.False(me.IsBackpackEquipped());
            me.EquipItem(sword);
            Assert.False(me.IsBackpackEquipped());
            me.EquipItem(pack);
            Assert.True(me.IsBackpackEquipped());
            me.UnequipItem(pack);
            me.m_shoulderItem = Item(_pack);
            Assert.True(me.IsBackpackEquipped());
            Assert.False(((Player)null).IsBackpackEquipped());
            // The counter is unchanged: neither the equipped nor the shoulder case walks the mod's
            // list.
            Assert.Equal(walks, PlayerExtensions.Calls);
        }
    }
}
