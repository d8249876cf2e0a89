using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfPatcher;

// Before every world save the game copies every object, though SaveAsync then writes only the zones changed
// since the last save. Only the objects of those zones are copied: the same data goes into the same files.
internal static class WorldSaveCopyFix
{
    private static ManualLogSource _log;
    private static bool _logged;

    public static string Apply(Harmony harmony, ManualLogSource log)
    {
        _log = log;
        MethodInfo prepare = AccessTools.DeclaredMethod(typeof(ZDOMan), "PrepareSave", Type.EmptyTypes);
        MethodInfo save = AccessTools.DeclaredMethod(typeof(ZDOMan), "SaveAsync", new[] { typeof(string) });
        MethodInfo clone = AccessTools.DeclaredMethod(typeof(ZDO), "Clone", Type.EmptyTypes);
        MethodInfo sector = AccessTools.DeclaredMethod(typeof(ZDO), "GetSector", Type.EmptyTypes);
        FieldInfo objects = AccessTools.DeclaredField(typeof(ZDOMan), "m_objectsByID");
        FieldInfo changed = AccessTools.DeclaredField(typeof(ZDOMan), "m_changedZones");
        FieldInfo saveData = AccessTools.DeclaredField(typeof(ZDOMan), "m_saveData");
        if (prepare == null || save == null || clone?.ReturnType != typeof(ZDO) || sector?.ReturnType != typeof(Vector2i)
            || objects?.FieldType != typeof(Dictionary<ZDOID, ZDO>) || changed?.FieldType != typeof(HashSet<Vector2i>)
            || saveData?.FieldType != typeof(List<ZDO>))
            return "the game's world save has changed since this fix was written";
        // PrepareSave must be the copy into m_saveData, and SaveAsync must pick from it by changed zone; otherwise
        // copying fewer objects could change what is written.
        if (!Uses(prepare, clone) || !Uses(prepare, saveData)
            || !Uses(save, saveData) || !Uses(save, changed) || !Uses(save, sector))
            return "the game's world save has changed since this fix was written";

        harmony.Patch(prepare, prefix: new HarmonyMethod(typeof(WorldSaveCopyFix), nameof(Prefix)));
        return null;
    }

    private static bool Uses(MethodInfo method, MemberInfo member) =>
        PatchProcessor.GetOriginalInstructions(method).Any(i => Equals(i.operand, member));

    // Copies the objects of the changed zones, in the game's order, and skips the full copy.
    private static bool Prefix(ZDOMan __instance)
    {
        var copies = new List<ZDO>();
        foreach (ZDO zdo in __instance.m_objectsByID.Values)
            if (__instance.m_changedZones.Contains(zdo.GetSector())) copies.Add(zdo.Clone());
        __instance.m_saveData = copies;
        if (!_logged)
        {
            _logged = true;
            _log.LogInfo($"Base game: world save: copied {copies.Count} of {__instance.m_objectsByID.Count} objects "
                + $"({__instance.m_changedZones.Count} changed zones).");
        }
        return false;
    }
}
