/*
 * Walks the loaded BepInEx plugins, handling each assembly once. Each assembly carrying a
 * CreatureManager.Creature type with the expected static AddToSpawnSystem method and
 * lastRegisteredSpawns list field gets a Copy record keyed by that type, and a prefix and postfix
 * on the method. The postfix records which first spawn list was filled and a set of the registered
 * entries; the prefix compares later calls against that record. The mod's config events and
 * Game.Shutdown mark records so the next call runs in full. Apply returns null when at least one
 * assembly was patched.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

/// <summary>
/// Mods built with CreatureManager add their spawn entries to a spawn system each time
/// CreatureManager.Creature.AddToSpawnSystem runs. Here, for each loaded plugin assembly
/// carrying that type, the call is skipped when the spawn system's first list is the one
/// last filled and still holds every entry recorded then. The record is dropped when that
/// mod's settings change or its config reloads, and when the game shuts down.
/// </summary>
internal static class CreatureManagerSpawnFix
{
    /// <summary>
    /// Per-assembly record: the static field the mod fills, the first spawn list last filled, and
    /// the entries registered then. Dirty means the next call must run in full and be recorded
    /// again.
    /// </summary>
    private sealed class Copy
    {
        public FieldInfo LastField;
        public SpawnSystemList List;
        public HashSet<SpawnSystem.SpawnData> Entries;
        /// <summary>
        /// Starts true, so the first call always runs and gets recorded.
        /// </summary>
        public bool Dirty = true;
    }

    // CreatureManager's Creature type, by assembly: each mod's copy is tracked separately.
    private static readonly Dictionary<System.Type, Copy> Copies = new Dictionary<System.Type, Copy>();

    public static string Apply(Harmony harmony, ManualLogSource log)
    {
        int patched = 0, skipped = 0;
        // Several plugins can share one assembly; seen makes each assembly's Creature type get
        // handled once.
        HashSet<Assembly> seen = new HashSet<Assembly>();
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            BaseUnityPlugin mod = info.Instance;
            if (mod == null || !seen.Add(mod.GetType().Assembly)) continue;
            System.Type creature;
            // An exception while looking up the type passes that assembly over.
            try { creature = mod.GetType().Assembly.GetType("CreatureManager.Creature", false); }
            catch { continue; }
            if (creature == null) continue;
            MethodInfo add = AccessTools.DeclaredMethod(creature, "AddToSpawnSystem",
                new[] { typeof(SpawnSystem) });
            FieldInfo lastField = AccessTools.DeclaredField(creature, "lastRegisteredSpawns");
            // The prefix reads lastField as a List of SpawnData, and the patches bind __0 to a
            // single SpawnSystem argument, so any other shape is left unpatched and counted as
            // skipped.
            if (add == null || !add.IsStatic || add.ReturnType != typeof(void) || lastField == null
                || !lastField.IsStatic || lastField.FieldType != typeof(List<SpawnSystem.SpawnData>))
            {
                skipped++;
                log.LogInfo("Creature spawn lists: " + info.Metadata.Name
                    + "'s CreatureManager looks different; left alone.");
                continue;
            }
            Copy copy = new Copy { LastField = lastField };
            Copies[creature] = copy;
            // The lambdas capture this assembly's Copy, so a settings change in one mod marks only
            // its own record.
            mod.Config.SettingChanged += (_, __) => copy.Dirty = true;
            mod.Config.ConfigReloaded += (_, __) => copy.Dirty = true;
            harmony.Patch(add, prefix: new HarmonyMethod(typeof(CreatureManagerSpawnFix), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(CreatureManagerSpawnFix), nameof(Postfix)));
            patched++;
            log.LogInfo("Creature spawn lists: " + info.Metadata.Name
                + " reuses its spawn entries.");
        }
        // Nothing patched: the message separates finding no CreatureManager at all from finding
        // only ones with a different shape.
        if (patched == 0)
            return skipped == 0 ? "no mod with CreatureManager is installed"
                : "the CreatureManager copies have changed since this fix was written";
        // Clear runs after Game.Shutdown, so a record never carries over to a spawn system created
        // later.
        harmony.Patch(AccessTools.Method(typeof(Game), "Shutdown"),
            postfix: new HarmonyMethod(typeof(CreatureManagerSpawnFix), nameof(Clear)));
        return null;
    }

    /// <summary>
    /// One prefix serves every assembly, so __originalMethod's declaring type picks the right Copy;
    /// __state tells the postfix whether the body ran.
    /// </summary>
    private static bool Prefix(SpawnSystem __0, System.Reflection.MethodBase __originalMethod, out bool __state)
    {
        SpawnSystem system = __0;
        __state = true;
        Copy copy;
        if (__originalMethod == null || !Copies.TryGetValue(__originalMethod.DeclaringType, out copy)
            || copy.Dirty || copy.List == null) return true;
        if (system == null || system.m_spawnLists == null || system.m_spawnLists.Count == 0)
            return true;
        SpawnSystemList first = system.m_spawnLists[0];
        // A reference comparison: only the very list object filled last time counts.
        if (first != copy.List || first.m_spawners == null) return true;
        List<SpawnSystem.SpawnData> registered = copy.LastField.GetValue(null) as List<SpawnSystem.SpawnData>;
        // A different number of registered entries than recorded means the mod's registration has
        // changed.
        if (registered == null || registered.Count != copy.Entries.Count) return true;
        // Every recorded entry must still be in the first list. Example: 5 recorded but 4 found
        // after one was removed, so the call runs again.
        int count = 0;
        foreach (SpawnSystem.SpawnData data in first.m_spawners)
            if (data != null && copy.Entries.Contains(data)) count++;
        if (count != copy.Entries.Count) return true;
        // A skipped call also tells the postfix to leave the record unchanged.
        __state = false;
        return false;
    }

    private static void Postfix(SpawnSystem __0, System.Reflection.MethodBase __originalMethod, bool __state)
    {
        SpawnSystem system = __0;
        Copy copy;
        if (!__state || __originalMethod == null
            || !Copies.TryGetValue(__originalMethod.DeclaringType, out copy)) return;
        List<SpawnSystem.SpawnData> registered = copy.LastField.GetValue(null) as List<SpawnSystem.SpawnData>;
        // Without a spawn list or a registered list there is nothing to compare next time, so the
        // record stays marked.
        if (system == null || system.m_spawnLists == null || system.m_spawnLists.Count == 0
            || registered == null)
        {
            copy.Dirty = true;
            return;
        }
        copy.List = system.m_spawnLists[0];
        // The new set holds its own copy of the entries, so later changes to the mod's list do not
        // alter the record.
        copy.Entries = new HashSet<SpawnSystem.SpawnData>(registered);
        copy.Dirty = false;
    }

    private static void Clear()
    {
        foreach (Copy copy in Copies.Values)
        {
            copy.Dirty = true;
            // Dropping the list reference also makes the prefix run the call, whatever Dirty
            // holds.
            copy.List = null;
        }
    }
}
