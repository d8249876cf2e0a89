/*
 * Speeds up Adventure Backpacks' item check and equipped-backpack check with Harmony. Apply first
 * confirms that both static bool methods and the game's shoulder slot field look as expected. It
 * then wraps IsBackpack with a prefix and postfix that share a cache keyed by shared item data,
 * and replaces IsBackpackEquipped with a prefix that calls IsBackpack through a delegate. The
 * cache is cleared when the game shuts down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

internal static class AdventureBackpacksItemCheckFix
{
    private const string ItemExtensions = "AdventureBackpacks.Extensions.ItemDataExtensions";
    private const string PlayerExtensions = "AdventureBackpacks.Extensions.PlayerExtensions";
    private const string BackpackData = "AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent";
    private const string OldBackpackData = "JotunnBackpacks#JotunnBackpacks.BackpackComponent";

    /// <summary>
    /// Holds only results from items that carried neither backpack key when the original ran, and
    /// only from calls made while a local player existed.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache = new();
    private static System.Func<ItemDrop.ItemData, bool> _isBackpack;
    private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _shoulder;

    /// <summary>Patches the two checks and returns null, or the reason it didn't.</summary>
    public static string Apply(Harmony harmony)
    {
        Type item = Plugin.ModType("vapok.mods.adventurebackpacks", ItemExtensions);
        Type player = Plugin.ModType("vapok.mods.adventurebackpacks", PlayerExtensions);
        MethodInfo isBackpack = item == null ? null : AccessTools.DeclaredMethod(item, "IsBackpack", new[] { typeof(ItemDrop.ItemData) });
        MethodInfo isEquipped = player == null ? null : AccessTools.DeclaredMethod(player, "IsBackpackEquipped", new[] { typeof(Player) });
        // Every patch below depends on these exact signatures, so any mismatch returns a reason
        // before anything is patched.
        if (isBackpack is not { ReturnType: not null } || isBackpack.ReturnType != typeof(bool) || !isBackpack.IsStatic
            || isEquipped is not { ReturnType: not null } || isEquipped.ReturnType != typeof(bool) || !isEquipped.IsStatic)
        {
            return "Adventure Backpacks' backpack checks have changed since this fix was written";
        }

        if (AccessTools.Field(typeof(Humanoid), "m_shoulderItem")?.FieldType != typeof(ItemDrop.ItemData))
        {
            return "the game's shoulder item slot has changed since this fix was written";
        }

        _shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        harmony.Patch(isBackpack,
            prefix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix), nameof(ItemPrefix)),
            postfix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix), nameof(ItemPostfix)));

        // EquippedPrefix calls IsBackpack through this delegate for the shoulder item and for each
        // equipped item.
        _isBackpack = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(
            typeof(Func<ItemDrop.ItemData, bool>), isBackpack);

        // Priority.Last places this prefix after prefixes of higher priority. Every path returns
        // false, so the original IsBackpackEquipped never runs and this prefix alone sets the
        // result.
        harmony.Patch(isEquipped,
            prefix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix), nameof(EquippedPrefix))
                { priority = Priority.Last });

        harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
            postfix: new HarmonyMethod(typeof(AdventureBackpacksItemCheckFix), nameof(Clear)));

        return null;
    }

    private static bool ItemPrefix(ItemDrop.ItemData item, ref bool __result, out bool __state)
    {
        __state = false;
        var shared = item?.m_shared;
        if (shared == null)
        {
            return true;
        }

        if (Cache.TryGetValue(shared, out var cached))
        {
            // A cached false is still overridden for each item. For example, if shared data S is
            // cached false, an item of S carrying the old JotunnBackpacks key returns true without
            // running the original.
            __result = cached || HasBackpackData(item);
            return false;
        }

        // __state lets the postfix cache only items without backpack data, so the stored value
        // reflects the shared data alone.
        __state = !HasBackpackData(item);
        return true;
    }

    private static void ItemPostfix(ItemDrop.ItemData item, bool __result, bool __state)
    {
        // Nothing is cached while no local player exists.
        if (!__state || Player.m_localPlayer == null)
        {
            return;
        }

        // Past 4096 entries the whole cache is dropped, not single entries, before the new one is
        // added.
        if (Cache.Count > 4096)
        {
            Cache.Clear();
        }

        Cache[item.m_shared] = __result;
    }

    private static bool HasBackpackData(ItemDrop.ItemData item)
    {
        var data = item.m_customData;
        // True only for non-null, non-empty custom data that holds either the current key or the
        // old key.
        return data != null && data.Count > 0
            && (data.ContainsKey(BackpackData) || data.ContainsKey(OldBackpackData));
    }

    private static bool EquippedPrefix(Player player, ref bool __result)
    {
        // The result defaults to false, so a null player or a null inventory reports no backpack
        // equipped.
        __result = false;
        if (player == null)
        {
            return false;
        }

        var inventory = player.GetInventory();
        if (inventory == null)
        {
            return false;
        }

        // The shoulder slot is read directly through the field ref and checked first; a backpack
        // there ends the search.
        var shoulder = _shoulder(player);
        if (shoulder != null && _isBackpack(shoulder))
        {
            __result = true;
            return false;
        }

        // Otherwise the first equipped inventory item that IsBackpack accepts gives true, and null
        // items are skipped.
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
