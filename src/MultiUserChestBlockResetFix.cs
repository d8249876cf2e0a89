using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ValPerfPatcher;

// MultiUserChest keeps a slot-block record for every inventory it has seen in a static dictionary
// that it never empties. The dictionary is emptied after each Game.Start, and before each lookup
// the records with nothing blocked are dropped once there are more than 64.
internal static class MultiUserChestBlockResetFix
{
    public const string TargetGuid = "com.maxsch.valheim.MultiUserChest";

    /// <summary>
    /// The check runs before the lookup, so the lookup may add a record after the pruning.
    /// Records with a blocked slot are always kept.
    /// </summary>
    private const int MaxRecords = 64;

    private static IDictionary _blocks;
    private static AccessTools.FieldRef<object, HashSet<Vector2i>> _blocked;

    public static string Apply(Harmony harmony)
    {
        Type block = Plugin.ModType(TargetGuid, "MultiUserChest.InventoryBlock");
        FieldInfo blocks = Plugin.FieldOrNull(block, "Blocks");
        FieldInfo blocked = Plugin.FieldOrNull(block, "BlockedSlots");
        MethodInfo get = block == null ? null : AccessTools.DeclaredMethod(block, "Get", new[] { typeof(Inventory) });
        // The table must be static and already hold a dictionary of records by inventory; a
        // record's blocked slots are what tells an unused one.
        if (blocks == null || !blocks.IsStatic ||
            blocks.FieldType != typeof(Dictionary<,>).MakeGenericType(typeof(Inventory), block) ||
            blocks.GetValue(null) is not IDictionary table ||
            blocked == null || blocked.IsStatic || blocked.FieldType != typeof(HashSet<Vector2i>) || get == null)
            return "MultiUserChest's slot blocking has changed since this fix was written";

        MethodInfo start = AccessTools.DeclaredMethod(typeof(Game), nameof(Game.Start), Type.EmptyTypes);
        if (start == null) return "the game's world start has changed since this fix was written";

        // Captured once, so if the mod replaces its dictionary, the old one is the one emptied.
        _blocks = table;
        _blocked = AccessTools.FieldRefAccess<HashSet<Vector2i>>(block, "BlockedSlots");
        harmony.Patch(start, postfix: new HarmonyMethod(typeof(MultiUserChestBlockResetFix), nameof(StartPostfix)));
        harmony.Patch(get, prefix: new HarmonyMethod(typeof(MultiUserChestBlockResetFix), nameof(GetPrefix)));
        return null;
    }

    /// <summary>
    /// Runs after Game.Start, so no record from the previous world is left when the new one adds
    /// any.
    /// </summary>
    private static void StartPostfix() => _blocks.Clear();

    /// <summary>
    /// The prefix takes no parameters, so it runs on every lookup whatever the inventory. A record
    /// dropped here is made again by the mod the next time that inventory is looked up.
    /// </summary>
    private static void GetPrefix()
    {
        if (_blocks.Count <= MaxRecords) return;
        var unused = new List<object>();
        foreach (DictionaryEntry entry in _blocks)
            if (_blocked(entry.Value).Count == 0) unused.Add(entry.Key);
        foreach (object key in unused)
            _blocks.Remove(key);
    }
}
