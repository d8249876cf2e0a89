using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ValPerfPatcher;

// Unity allows only 65,535 navigation links. Once more than 45,000 are in use, and until they are back under
// 40,000, path-finding tiles nobody has used for 10 s are dropped before the game's own 60 s timeout runs.
internal static class PathfindingLinkLimitFix
{
    private const string VcpGuid = "MidnightsFX.ValheimCommunityPatch";
    private const int StartAbove = 45000;
    private const int StopBelow = 40000;
    private const float IdleSeconds = 10f;

    private static ManualLogSource _log;
    // Set above StartAbove links and cleared below StopBelow, so the mode does not flicker in between.
    private static bool _dropping;
    private static readonly List<Vector3Int> Idle = new List<Vector3Int>();

    public static string Apply(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        // ValheimCommunityPatch 0.37 and later has the same fix behind this setting, whatever its section.
        if (Chainloader.PluginInfos.TryGetValue(VcpGuid, out PluginInfo vcp) && vcp.Metadata.Version >= new Version(0, 37)
            && vcp.Instance != null
            && vcp.Instance.Config.Any(e => e.Key.Key == "Fix Pathfinding Link Limit" && e.Value.BoxedValue is true))
            return Plugin.AlreadyDone + "ValheimCommunityPatch " + Plugin.VersionOf(VcpGuid) + " (its 'Fix Pathfinding Link Limit' is on)";

        MethodInfo timeout = AccessTools.DeclaredMethod(typeof(Pathfinding), "TimeoutTiles", Type.EmptyTypes);
        MethodInfo clear = AccessTools.DeclaredMethod(typeof(Pathfinding), "ClearLinks", new[] { typeof(Pathfinding.NavMeshTile) });
        if (timeout == null || clear == null
            || AccessTools.DeclaredField(typeof(Pathfinding), "m_tiles")?.FieldType != typeof(Dictionary<Vector3Int, Pathfinding.NavMeshTile>)
            || AccessTools.DeclaredField(typeof(Pathfinding.NavMeshTile), "m_pokeTime")?.FieldType != typeof(float)
            || AccessTools.DeclaredField(typeof(Pathfinding.NavMeshTile), "m_links")?.FieldType != typeof(List<NavMeshLinkInstance>))
            return "the game's path-finding tiles have changed since this fix was written";

        harmony.Patch(timeout, prefix: new HarmonyMethod(typeof(PathfindingLinkLimitFix), nameof(Prefix)));
        return null;
    }

    // Runs before the game's timeout, which then drops what has been idle for 60 s as before.
    private static void Prefix(Pathfinding __instance)
    {
        int links = 0;
        foreach (Pathfinding.NavMeshTile tile in __instance.m_tiles.Values)
            links += tile.m_links.Count;
        if (!_dropping && links > StartAbove)
        {
            _dropping = true;
            _log.LogInfo($"Base game: path-finding links: {links} in use, dropping tiles unused for {IdleSeconds} s until under {StopBelow}.");
        }
        if (!_dropping) return;

        // A tile used in the last 10 s is in use and stays.
        float now = Time.time;
        foreach (KeyValuePair<Vector3Int, Pathfinding.NavMeshTile> pair in __instance.m_tiles)
            if (now - pair.Value.m_pokeTime > IdleSeconds) Idle.Add(pair.Key);
        foreach (Vector3Int key in Idle)
        {
            Pathfinding.NavMeshTile tile = __instance.m_tiles[key];
            links -= tile.m_links.Count;
            __instance.ClearLinks(tile);
            __instance.m_tiles.Remove(key);
        }
        Idle.Clear();

        if (links < StopBelow)
        {
            _dropping = false;
            _log.LogInfo($"Base game: path-finding links: {links} in use, tiles are dropped after the game's 60 s again.");
        }
    }
}
