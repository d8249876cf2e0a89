using System.Collections.Generic;
using HarmonyLib;

namespace ValPerfPatcher
{
    // Extended Player Inventory asks its Adventure Backpacks compatibility
    // check about items often. This remembers the answer per item's shared data
    // for items that carry none of the backpack mod's data; items that carry it
    // always run the check.
    internal static class AzuEpiBackpackFix
    {
        /// <summary>
        /// The class patches only this mod's method. It does not touch Adventure Backpacks.
        /// </summary>
        public const string TargetGuid = "Azumatt.AzuExtendedPlayerInventory";

        private const string TypeName = "AzuEPI.Game.Compatibility.AdvBackpacks.AdvBackpacksCompat";

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache =
            new Dictionary<ItemDrop.ItemData.SharedData, bool>();

        // The mod's own name for the data, on this version and on anything from
        // before it was renamed.
        private const string BackpackData = "AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent";
        private const string OldBackpackData = "JotunnBackpacks#JotunnBackpacks.BackpackComponent";

        public static string Apply(Harmony harmony)
        {
            var type = Plugin.ModType(TargetGuid, TypeName, true);
            var method = type == null ? null : AccessTools.Method(type, "IsBackpackItem", new[] { typeof(ItemDrop.ItemData) });

            // Unlike the Adventure Backpacks fix, this one does not require a static method.
            if (method == null || method.ReturnType != typeof(bool))
            {
                return "AzuExtendedPlayerInventory's backpack check has changed since this fix was written";
            }

            harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(AzuEpiBackpackFix),
                    nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(AzuEpiBackpackFix),
                    nameof(Postfix)));

            // The cache is emptied whenever a world is left.
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
                postfix: new HarmonyMethod(typeof(AzuEpiBackpackFix),
                    nameof(Clear)));
            return null;
        }

        private static bool Prefix(ItemDrop.ItemData item, ref bool __result, out bool __state)
        {
            // It starts false so that nothing is cached when the original is skipped or the item
            // is null.
            __state = false;
            var data = item?.m_shared;
            if (data == null) return true;

            if (Cache.TryGetValue(data, out bool result))
            {
                // An item with backpack data is always checked.
                if (!result && HasBackpackData(item))
                {
                    return true;
                }

                // A cached yes is returned for every item of that kind, with or without backpack
                // data.
                __result = result;
                return false;
            }

            // The check runs; its answer is kept only for an item without
            // backpack data.
            __state = !HasBackpackData(item);
            return true;
        }

        private static bool HasBackpackData(ItemDrop.ItemData item)
        {
            var data = item.m_customData;
            // The Count test skips both lookups on the common empty dictionary.
            return data != null && data.Count > 0 &&
                (data.ContainsKey(BackpackData) || data.ContainsKey(OldBackpackData));
        }

        private static void Postfix(ItemDrop.ItemData item, bool __result, bool __state)
        {
            // Answers are kept only while a local player is in a world.
            if (!__state || Player.m_localPlayer == null) return;

            // Kept bounded.
            if (Cache.Count > 4096) Cache.Clear();
            // Keyed by shared data, so every item of one kind shares a single answer.
            Cache[item.m_shared] = __result;
        }
        private static void Clear() => Cache.Clear();
    }
}
