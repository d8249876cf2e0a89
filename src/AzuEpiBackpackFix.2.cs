/*
 * Caches the results of AzuExtendedPlayerInventory's IsBackpackItem for each item's shared data
 * through a Harmony prefix and postfix, and clears the cache on game shutdown. The prefix answers
 * from the cache where it can; otherwise it lets the original run and uses __state to tell the
 * postfix whether it may store the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

internal static class AzuEpiBackpackFix
{
    public const string TargetGuid = "Azumatt.AzuExtendedPlayerInventory";
    private const string TypeName = "AzuEPI.Game.Compatibility.AdvBackpacks.AdvBackpacksCompat";
    private const string BackpackData = "AdventureBackpacks#AdventureBackpacks.Components.BackpackComponent";
    private const string OldBackpackData = "JotunnBackpacks#JotunnBackpacks.BackpackComponent";

    private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache = new();

    public static string Apply(Harmony harmony)
    {
        Type compat = Plugin.ModType(TargetGuid, TypeName);
        MethodInfo method = compat == null ? null : AccessTools.Method(compat, "IsBackpackItem", new[] { typeof(ItemDrop.ItemData) });
        // The method need not be static here; only its name, its parameter type and its bool
        // return are checked.
        if (method is not { ReturnType: not null } || method.ReturnType != typeof(bool))
        {
            return "AzuExtendedPlayerInventory's backpack check has changed since this fix was written";
        }

        harmony.Patch(method,
            prefix: new HarmonyMethod(typeof(AzuEpiBackpackFix), nameof(Prefix)),
            postfix: new HarmonyMethod(typeof(AzuEpiBackpackFix), nameof(Postfix)));

        harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
            postfix: new HarmonyMethod(typeof(AzuEpiBackpackFix), nameof(Clear)));
        return null;
    }

    private static bool Prefix(ItemDrop.ItemData item, ref bool __result, out bool __state)
    {
        __state = false;
        var shared = item?.m_shared;
        if (shared == null)
        {
            return true;
        }

        if (Cache.TryGetValue(shared, out var cached))
        {
            // A cached false does not decide an item that carries backpack data. The original runs
            // for that item, and because __state stays false its result is not cached. A cached
            // true is returned as it is.
            if (!cached && HasBackpackData(item))
            {
                return true;
            }

            __result = cached;
            return false;
        }

        // Only items without backpack data are cached, so an item with data never sets the entry
        // for its shared data.
        __state = !HasBackpackData(item);
        return true;
    }

    private static void Postfix(ItemDrop.ItemData item, bool __result, bool __state)
    {
        // Nothing is stored while there is no local player.
        if (__state && Player.m_localPlayer != null)
        {
            // Past 4096 entries the whole cache is dropped before the new entry goes in.
            if (Cache.Count > 4096)
            {
                Cache.Clear();
            }

            Cache[item.m_shared] = __result;
        }
    }

    private static bool HasBackpackData(ItemDrop.ItemData item)
    {
        var data = item.m_customData;
        // True only for non-null, non-empty custom data that holds the current key or the old key.
        return data != null && data.Count > 0
            && (data.ContainsKey(BackpackData) || data.ContainsKey(OldBackpackData));
    }

    private static void Clear() => Cache.Clear();
}
