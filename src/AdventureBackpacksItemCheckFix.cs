using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ValPerfPatcher
{
    // Adventure Backpacks asks whether an item is a backpack many times a tick.
    // This remembers the answer per item's shared data for items that carry
    // none of the mod's backpack data, and answers yes from that data where an
    // item carries it.
    internal static class AdventureBackpacksItemCheckFix
    {
        private const string ItemExtensions = "AdventureBackpacks.Extensions.ItemDataExtensions";
        private const string PlayerExtensions = "AdventureBackpacks.Extensions.PlayerExtensions";

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache =
            new Dictionary<ItemDrop.ItemData.SharedData, bool>();

        private static Func<ItemDrop.ItemData, bool> _isBackpack;
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _shoulder;

        // The mod's own name for the data, on this version and on anything from
        // before it was renamed.
        private const string BackpackData = "AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent";
        private const string OldBackpackData = "JotunnBackpacks#JotunnBackpacks.BackpackComponent";

        /// <summary>
        /// Returns null when every patch went on. Otherwise it returns a message, and nothing from
        /// this class is patched.
        /// </summary>
        public static string Apply(Harmony harmony)
        {
            Type items = Plugin.ModType(AdventureBackpacksProxyFix.TargetGuid, ItemExtensions, true);
            Type players = Plugin.ModType(AdventureBackpacksProxyFix.TargetGuid, PlayerExtensions, true);

            var itemCheck = items == null ? null : AccessTools.DeclaredMethod(items, "IsBackpack", new[] { typeof(ItemDrop.ItemData) });
            var playerCheck = players == null ? null : AccessTools.DeclaredMethod(players, "IsBackpackEquipped", new[] { typeof(Player) });

            // The bool return and static checks let the item check become the Func<ItemData, bool>
            // made below, and let the player check take a prefix with no instance.
            if (itemCheck == null || itemCheck.ReturnType != typeof(bool) || !itemCheck.IsStatic ||
                playerCheck == null || playerCheck.ReturnType != typeof(bool) || !playerCheck.IsStatic)
            {
                return "Adventure Backpacks' backpack checks have changed since this fix was written";
            }

            // FieldRefAccess below needs the field to have exactly this type.
            if (AccessTools.Field(typeof(Humanoid), "m_shoulderItem")?.FieldType != typeof(ItemDrop.ItemData))
            {
                return "the game's shoulder item slot has changed since this fix was written";
            }

            _shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

            harmony.Patch(itemCheck,
                prefix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix),
                    nameof(ItemPrefix)),
                postfix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix),
                    nameof(ItemPostfix)));
            // This delegate calls the patched item check, so EquippedPrefix's per-item questions
            // also go through ItemPrefix and the cache.
            _isBackpack = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
                typeof(Func<ItemDrop.ItemData, bool>), itemCheck);

            // If the player check walks the inventory's equipped items, or it
            // cannot be read, it is answered instead from the shoulder slot and
            // then from each equipped item, through the item check above.
            bool carriedSeparately = true;
            var getEquippedItems = AccessTools.Method(typeof(Inventory), nameof(Inventory.GetEquippedItems), Type.EmptyTypes);

            try
            {
                // If the instructions cannot be read, the catch treats the check as one that walks
                // equipped items.
                foreach (var instruction in PatchProcessor.GetOriginalInstructions(playerCheck))
                {
                    if (instruction.Calls(getEquippedItems)) carriedSeparately = false;
                }
            }
            catch (Exception)
            {
                carriedSeparately = false;
            }

            if (!carriedSeparately)
            {
                // Ordered last so other prefixes still run first. It always returns false, so the
                // mod's own check never runs once this is reached.
                harmony.Patch(playerCheck,
                    prefix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix),
                        nameof(EquippedPrefix)) { priority = Priority.Last });
            }

            // The cache is emptied whenever a world is left.
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
                postfix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix),
                    nameof(Clear)));
            return null;
        }

        private static bool ItemPrefix(ItemDrop.ItemData item, ref bool __result, out bool __state)
        {
            // It starts false so that only a run of the original with a non-null item can fill the
            // cache.
            __state = false;
            var data = item?.m_shared;
            // A null item, or one without shared data, runs the original and is never cached.
            if (data == null) return true;

            // A cached no becomes yes only for an item carrying backpack data. A cached yes is
            // returned as it is.
            if (Cache.TryGetValue(data, out bool result))
            {
                // Backpack data on the item itself always answers yes.
                __result = result || HasBackpackData(item);
                return false;
            }

            // The check runs; its answer is kept only for an item without
            // backpack data.
            __state = !HasBackpackData(item);
            return true;
        }

        private static bool HasBackpackData(ItemDrop.ItemData item)
        {
            // The Count test skips both lookups on the common empty dictionary.
            var data = item.m_customData;
            return data != null && data.Count > 0 &&
                (data.ContainsKey(BackpackData) || data.ContainsKey(OldBackpackData));
        }

        private static void ItemPostfix(ItemDrop.ItemData item, bool __result, bool __state)
        {
            // Answers are kept only while a local player is in a world.
            if (!__state || Player.m_localPlayer == null) return;

            // Kept bounded.
            if (Cache.Count > 4096) Cache.Clear();
            // Keyed by shared data, so every item of one kind shares a single answer.
            Cache[item.m_shared] = __result;
        }

        // The shoulder item first, then every equipped item in the inventory;
        // the first backpack answers.
        private static bool EquippedPrefix(Player player, ref bool __result)
        {
            // The answer is no unless a backpack is found. A null player or inventory answers no
            // without calling the item check.
            __result = false;
            if (player == null) return false;

            var inventory = player.GetInventory();
            if (inventory == null) return false;

            var shoulder = _shoulder(player);
            if (shoulder != null && _isBackpack(shoulder))
            {
                __result = true;
                return false;
            }

            foreach (var item in inventory.GetAllItems())
            {
                if (item != null && item.m_equipped && _isBackpack(item))
                {
                    __result = true;
                    return false;
                }
            }

            return false;
        }

        private static void Clear() => Cache.Clear();
    }
}
