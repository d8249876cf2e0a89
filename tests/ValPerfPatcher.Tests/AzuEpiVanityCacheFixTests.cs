/*
 * Checks the bound on AzuEPI's vanity lookups keyed by item type: WeaponVanity and
 * CustomSlotVanity each keep a static _byShared map that a lookup empties once the map is past
 * 2048 entries, then adds its own entry. The constructor empties both maps because they are static
 * and outlive each test.
 */
using System.Collections;
using AzuEPI.Game.Panels.Vanity;
using HarmonyLib;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class AzuEpiVanityCacheFixTests
    {
        readonly IDictionary _weapons = (IDictionary)AccessTools.Field(typeof(WeaponVanity), "_byShared").GetValue(null);
        readonly IDictionary _slots = (IDictionary)AccessTools.Field(typeof(CustomSlotVanity), "_byShared").GetValue(null);

        public AzuEpiVanityCacheFixTests(Game game)
        {
            _weapons.Clear();
            _slots.Clear();
        }

        static ItemDrop.ItemData.SharedData[] Kinds(int count)
        {
            var kinds = new ItemDrop.ItemData.SharedData[count];
            for (int i = 0; i < count; i++) kinds[i] = new ItemDrop.ItemData.SharedData { m_name = "kind" + i };
            return kinds;
        }

        [Fact]
        public void AListPast2048EntriesIsEmptied()
        {
            // 2049 kinds take the map past 2048; the 2050th call empties it and adds itself,
            // leaving one.
            foreach (ItemDrop.ItemData.SharedData kind in Kinds(2050)) WeaponVanity.GetOrAdd(kind);
            Assert.Single(_weapons);
        }

        [Fact]
        public void UpTo2048AreKeptAndLookupsStillAnswerRight()
        {
            ItemDrop.ItemData.SharedData[] kinds = Kinds(2050);
            for (int i = 0; i < 2049; i++) CustomSlotVanity.ForItem(new ItemDrop.ItemData { m_shared = kinds[i] });
            Assert.Equal(2049, _slots.Count);
            // kinds[0] is among the 2049 entries, yet this lookup still empties the map, leaving
            // only its own entry.
            CustomSlotVanity first = CustomSlotVanity.ForItem(new ItemDrop.ItemData { m_shared = kinds[0] });
            Assert.Single(_slots);
            Assert.Same(kinds[0], first.Shared);
            // Once rebuilt, the entry is reused.
            Assert.Same(first, CustomSlotVanity.ForItem(new ItemDrop.ItemData { m_shared = kinds[0] }));
            // WeaponVanity's map is separate, and its lookup still answers with the right kind.
            Assert.Same(kinds[2049], WeaponVanity.GetOrAdd(kinds[2049]).Shared);
        }
    }
}
