/*
 * Checks that the creature level mod's item postfix adds one OriginalItemData to each item,
 * however often it runs. Three world loads over two items must run the component's setup only
 * twice and leave each item one component that holds the item's own name.
 */
using CreatureLevelControl;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class CreatureLevelItemDataFixTests
    {
        public CreatureLevelItemDataFixTests(Game game)
        {
        }

        [Fact]
        public void EachItemGetsOneRecordOverThreeWorldLoads()
        {
            GameObject[] items = { new GameObject("Sword"), new GameObject("Shield") };
            int inits = OriginalItemData.initCount;
            for (int load = 0; load < 3; load++)
                foreach (GameObject item in items)
                    ItemControl.PatchConfigReading.Postfix(item);
            Assert.Equal(2, OriginalItemData.initCount - inits);
            foreach (GameObject item in items)
                Assert.Equal(item.name, Assert.Single(item.GetComponents<OriginalItemData>()).originalName);
        }
    }
}
