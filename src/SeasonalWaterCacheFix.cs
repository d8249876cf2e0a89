/*
 * Apply checks its preconditions in order: Seasonality is installed, ValheimCommunityPatch has no
 * SetUp tracking, Seasonality's FrozenZones still has the expected members, and the cache field
 * can be read. Each failed check returns a message and patches nothing, while null means the fix
 * is in place. On success it keeps the live cache dictionary and an accessor for the zone's water
 * field, then postfixes both ThawWater and FreezeWater with one shared Postfix.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// ValheimCommunityPatch caches the materials of water volumes. When Seasonality freezes or thaws a
// zone's water, that volume's entry is removed from the cache. Not applied without Seasonality, or
// when ValheimCommunityPatch has its own SetUp tracking.
internal static class SeasonalWaterCacheFix
{
    public const string SeasonalityGuid = "RustyMods.Seasonality";

    /// <summary>
    /// The dictionary object read from the static Cache field, so removals here change that cache
    /// itself; it is set before either patch goes in, so Postfix never sees it null.
    /// </summary>
    private static IDictionary _cache;
    /// <summary>
    /// Reads m_waterVolume from a FrozenZones instance, typed as object because that type is only
    /// known at run time.
    /// </summary>
    private static AccessTools.FieldRef<object, WaterVolume> _volume;

    public static string Apply(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.ContainsKey(SeasonalityGuid))
            return "not needed: Seasonality is not installed";

        Type cache = Plugin.ModType("MidnightsFX.ValheimCommunityPatch",
            "ValheimCommunityPatch.Patches.Performance.WaterVolumeMaterialCachePatch", false);
        FieldInfo setUp = Plugin.FieldOrNull(cache, "SetUp");
        // A static SetUp field with the cache's own key and value types counts as the other mod's
        // tracking.
        if (setUp != null && setUp.IsStatic && setUp.FieldType == typeof(System.Collections.Generic.Dictionary<WaterVolume, Material>))
            return "already done by ValheimCommunityPatch " + Plugin.VersionOf("MidnightsFX.ValheimCommunityPatch") +
                " (it picks up the new water look itself and also redoes the water's depth and wind setup on it, for any season mod)";

        Type zones = Plugin.ModType(SeasonalityGuid, "Seasonality.FrozenZones", true);
        MethodInfo thaw = zones == null ? null : AccessTools.DeclaredMethod(zones, "ThawWater", Type.EmptyTypes);
        MethodInfo freeze = zones == null ? null : AccessTools.DeclaredMethod(zones, "FreezeWater", Type.EmptyTypes);
        FieldInfo waterField = zones == null ? null : AccessTools.DeclaredField(zones, "m_waterVolume");
        if (thaw == null || freeze == null || waterField == null || waterField.IsStatic || waterField.FieldType != typeof(WaterVolume))
            return "Seasonality's frozen water has changed since this fix was written";

        FieldInfo cacheField = Plugin.FieldOrNull(cache, "Cache");
        if (cacheField == null || !cacheField.IsStatic ||
            cacheField.FieldType != typeof(System.Collections.Generic.Dictionary<WaterVolume, Material>) ||
            cacheField.GetValue(null) is not IDictionary materials)
            return "ValheimCommunityPatch's water material cache has changed since this fix was written";

        _cache = materials;
        _volume = AccessTools.FieldRefAccess<object, WaterVolume>(waterField);
        var postfix = new HarmonyMethod(typeof(SeasonalWaterCacheFix), nameof(Postfix));
        harmony.Patch(thaw, postfix: postfix);
        harmony.Patch(freeze, postfix: postfix);
        return null;
    }

    private static void Postfix(object __instance)
    {
        WaterVolume volume = _volume(__instance);
        // A volume missing from the cache is harmless, since removing an absent key does nothing.
        if (volume != null)
            _cache.Remove(volume);
    }
}
