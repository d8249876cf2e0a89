/*
 * Checks a patch on AzuEPI's IsBackpackItem that remembers the answer per item type while a local
 * player exists, never for items with backpack data or null items, and forgets everything on
 * shutdown. Ask returns the answers as y/n letters, then how many times the mod's check ran, as in
 * "nynyn 2", and always restores the previous local player.
 */
using AzuEPI.Game.Compatibility.AdvBackpacks;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class AzuEpiBackpackFixTests
    {
        const string BackpackData = "AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent";

        public AzuEpiBackpackFixTests(Game game)
        {
        }

        static ItemDrop.ItemData Item(ItemDrop.ItemData.SharedData shared) => new ItemDrop.ItemData { m_shared = shared };

        // Asks about each item in turn with a live local player (or none); returns the answers, then how often the
        // mod's check ran.
        static string Ask(bool player, params ItemDrop.ItemData[] items)
        {
            Player was = Player.m_localPlayer;
            // A fresh player per call; the previous one is put back in finally.
            Player.m_localPlayer = player ? new GameObject("me").AddComponent<Player>() : null;
            int calls = AdvBackpacksCompat.Calls;
            try
            {
                string answers = string.Concat(System.Array.ConvertAll(items, i => AdvBackpacksCompat.IsBackpackItem(i) ? "y" : "n"));
                return answers + " " + (AdvBackpacksCompat.Calls - calls);
            }
            finally
            {
                Player.m_localPlayer = was;
            }
        }

        [Fact]
        public void TheAnswerPerItemTypeIsRemembered()
        {
            var sword = new ItemDrop.ItemData.SharedData { m_name = "Sword" };
            var pack = new ItemDrop.ItemData.SharedData { m_name = "BackpackMedium" };
            // Five items of two types: each type is checked once and the other three reuse its
            // answer.
            Assert.Equal("nynyn 2",
                Ask(true, Item(sword), Item(pack), Item(sword), Item(pack), Item(sword)));
        }

        [Fact]
        public void AnItemWithBackpackDataIsCheckedAndItsAnswerNotKept()
        {
            var sword = new ItemDrop.ItemData.SharedData { m_name = "Sword" };
            ItemDrop.ItemData marked = Item(sword);
            marked.m_customData[BackpackData] = "";
            // Three checks: both marked calls are checked and answer yes, while the sword type is
            // checked once and its no reused by the last item.
            Assert.Equal("ynyn 3", Ask(true, marked, Item(sword), marked, Item(sword)));
        }

        [Fact]
        public void NothingIsKeptWithoutALocalPlayerOrForANullItemAndLeavingAWorldForgets()
        {
            var sword = new ItemDrop.ItemData.SharedData { m_name = "Sword" };
            // With no local player all four calls are checked, the two nulls included, and all
            // answer no.
            Assert.Equal("nnnn 4", Ask(false, Item(sword), Item(sword), null, null));
            // Leaves a remembered no for the sword type for Shutdown to clear.
            Ask(true, Item(sword));
            new GameObject("game").AddComponent<global::Game>().Shutdown();
            // One check shows the sword's answer was forgotten.
            Assert.Equal("n 1", Ask(true, Item(sword)));
        }
    }
}
