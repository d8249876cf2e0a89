/*
 * Checks that equipping or unequipping asks AzuEPI's player preview to refresh only when the
 * humanoid is the local player and that player still exists. Refreshes equips and then unequips a
 * fresh item with the given local player in place, counts requests on PlayerPreviewManager.Calls,
 * and restores the previous local player.
 */
using AzuEPI.Game.PlayerPreview;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class AzuEpiPreviewRefreshFixTests
    {
        public AzuEpiPreviewRefreshFixTests(Game game)
        {
        }

        // Equips and unequips an item on who, with the local player given; returns how often the preview was asked
        // to refresh.
        static int Refreshes(Humanoid who, Player local)
        {
            Player was = Player.m_localPlayer;
            Player.m_localPlayer = local;
            int calls = PlayerPreviewManager.Calls;
            try
            {
                var item = new ItemDrop.ItemData();
                who.GetInventory().GetAllItems().Add(item);
                // The item must really equip, or a count of zero would prove nothing.
                Assert.True(who.EquipItem(item, true));
                Assert.True(item.m_equipped);
                who.UnequipItem(item, true);
                return PlayerPreviewManager.Calls - calls;
            }
            finally
            {
                Player.m_localPlayer = was;
            }
        }

        [Fact]
        public void OnlyYourOwnGearRefreshesThePreview()
        {
            Player me = new GameObject("me").AddComponent<Player>();
            Assert.Equal(0, Refreshes(new GameObject("troll").AddComponent<Humanoid>(), me));
            // One refresh for the equip and one for the unequip.
            Assert.Equal(2, Refreshes(me, me));
        }

        [Fact]
        public void AnotherPlayerOrAGoneLocalPlayerRefreshesNothing()
        {
            Player me = new GameObject("me").AddComponent<Player>();
            Assert.Equal(0, Refreshes(new GameObject("friend").AddComponent<Player>(), me));
            Object.Destroy(me);
            // A destroyed local player counts as gone even when it is the one equipping.
            Assert.Equal(0, Refreshes(me, me));
            Assert.Equal(0, Refreshes(new GameObject("troll").AddComponent<Humanoid>(), null));
        }
    }
}
