using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// When a mod that adds locations or objects is missing, the game drops its location records on the next save
// and deletes its objects when a player comes near. Records of unknown locations are kept aside as they were
// read and written back on every save; objects of unknown prefabs are neither created nor deleted.
internal static class MissingModDataKeepFix
{
    private static ManualLogSource _log;
    private static bool _loading;
    private static bool _logged;

    // Records whose location no loaded mod registers, by zone.
    private static readonly Dictionary<Vector2i, ZoneSystem.LocationInstance> Kept =
        new Dictionary<Vector2i, ZoneSystem.LocationInstance>();
    // The zone system of the world they were read from; another world's saves leave them out.
    private static ZoneSystem _keptFor;
    private static readonly List<Vector2i> Added = new List<Vector2i>();
    private static readonly HashSet<ZDOID> KeptObjects = new HashSet<ZDOID>();

    public static string Apply(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        MethodInfo load = AccessTools.DeclaredMethod(typeof(ZoneSystem), "LoadLocations", new[] { typeof(ZPackage) });
        MethodInfo save = AccessTools.DeclaredMethod(typeof(ZoneSystem), "SaveLocations", new[] { typeof(ZPackage) });
        MethodInfo get = AccessTools.DeclaredMethod(typeof(ZoneSystem), "GetLocation", new[] { typeof(string) });
        // LoadLocations must decide through GetLocation, so that a stand-in location lets the game keep the record.
        if (load == null || save == null || get?.ReturnType != typeof(ZoneSystem.ZoneLocation)
            || AccessTools.DeclaredField(typeof(ZoneSystem), "m_locationInstances")?.FieldType
                != typeof(Dictionary<Vector2i, ZoneSystem.LocationInstance>)
            || !PatchProcessor.GetOriginalInstructions(load).Any(i => Equals(i.operand, get)))
            return "the game's location save has changed since this fix was written";

        MethodInfo create = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });
        MethodInfo getPrefab = AccessTools.DeclaredMethod(typeof(ZNetScene), "GetPrefab", new[] { typeof(int) });
        if (create == null || create.IsStatic || create.ReturnType != typeof(GameObject) || getPrefab?.ReturnType != typeof(GameObject))
            return "the game's object loading has changed since this fix was written";

        harmony.Patch(load, prefix: new HarmonyMethod(typeof(MissingModDataKeepFix), nameof(LoadStart)),
            finalizer: new HarmonyMethod(typeof(MissingModDataKeepFix), nameof(LoadEnd)));
        harmony.Patch(get, postfix: new HarmonyMethod(typeof(MissingModDataKeepFix), nameof(GetPostfix)));
        harmony.Patch(save, prefix: new HarmonyMethod(typeof(MissingModDataKeepFix), nameof(SaveStart)),
            finalizer: new HarmonyMethod(typeof(MissingModDataKeepFix), nameof(SaveEnd)));
        harmony.Patch(create, prefix: new HarmonyMethod(typeof(MissingModDataKeepFix), nameof(CreatePrefix)));
        return null;
    }

    private static void LoadStart(ZoneSystem __instance)
    {
        Kept.Clear();
        _keptFor = __instance;
        _loading = true;
    }

    // While the game loads, an unknown location gets a stand-in with its name, so the game keeps the record as read.
    private static void GetPostfix(string name, ref ZoneSystem.ZoneLocation __result)
    {
        if (_loading && __result == null)
            __result = new ZoneSystem.ZoneLocation { m_prefabName = name };
    }

    // The records with a stand-in are taken out again, so the game never tries to place them.
    private static void LoadEnd(ZoneSystem __instance, Exception __exception)
    {
        _loading = false;
        if (__exception != null) return;
        foreach (KeyValuePair<Vector2i, ZoneSystem.LocationInstance> pair in __instance.m_locationInstances)
            if (__instance.GetLocation(pair.Value.m_location.m_prefabName) == null) Kept[pair.Key] = pair.Value;
        foreach (Vector2i zone in Kept.Keys)
            __instance.m_locationInstances.Remove(zone);
    }

    // Put back for the game to write, unless the game has placed another location in that zone since.
    private static void SaveStart(ZoneSystem __instance)
    {
        Added.Clear();
        if (__instance != _keptFor) return;
        foreach (KeyValuePair<Vector2i, ZoneSystem.LocationInstance> pair in Kept)
            if (__instance.m_locationInstances.TryAdd(pair.Key, pair.Value)) Added.Add(pair.Key);
    }

    private static void SaveEnd(ZoneSystem __instance)
    {
        foreach (Vector2i zone in Added)
            __instance.m_locationInstances.Remove(zone);
        Added.Clear();
        if (!_logged && (Kept.Count > 0 || KeptObjects.Count > 0))
        {
            _logged = true;
            _log.LogInfo($"World: kept {Kept.Count} location records and {KeptObjects.Count} objects of missing mods.");
        }
    }

    // An object whose prefab is unknown is left as it is: not created, not deleted.
    private static bool CreatePrefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
    {
        if (__instance.GetPrefab(zdo.GetPrefab()) != null) return true;
        KeptObjects.Add(zdo.m_uid);
        __result = null;
        return false;
    }
}
