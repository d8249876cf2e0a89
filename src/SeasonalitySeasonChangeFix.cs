/*
 * Apply needs UpdateAll, the static m_instances list and the per-instance m_nview field. Any
 * mismatch, or an OnDestroy declared on the type itself, returns a message and patches nothing.
 * Otherwise it keeps the list object and an accessor, and installs Prefix ahead of UpdateAll.
 * Prefix edits that same list in place, so UpdateAll only sees pieces that are alive and still
 * have a view.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Seasonality's shore ice pieces (SeasonalIceMineRock) keep a static instance list that UpdateAll walks.
// Before each run, entries that are destroyed or have lost their ZNetView are dropped from it.
// Not applied once the type declares its own OnDestroy.
internal static class SeasonalitySeasonChangeFix
{
    private static IList _instances;
    private static AccessTools.FieldRef<object, ZNetView> _nview;

    public static string Apply(Harmony harmony)
    {
        Type rock = Plugin.ModType("RustyMods.Seasonality", "Seasonality.SeasonalIceMineRock", true);
        MethodInfo updateAll = rock == null ? null : AccessTools.DeclaredMethod(rock, "UpdateAll", Type.EmptyTypes);
        FieldInfo instancesField = Plugin.FieldOrNull(rock, "m_instances");
        FieldInfo nviewField = Plugin.FieldOrNull(rock, "m_nview");
        if (updateAll == null || instancesField == null || !instancesField.IsStatic ||
            instancesField.GetValue(null) is not IList instances ||
            nviewField == null || nviewField.IsStatic || nviewField.FieldType != typeof(ZNetView))
            return "Seasonality's shore ice pieces have changed since this fix was written";

        // DeclaredOnly means only an OnDestroy on SeasonalIceMineRock itself counts, not one
        // inherited from a base class.
        if (rock.GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.DeclaredOnly) != null)
            return "already done by Seasonality " + Plugin.VersionOf("RustyMods.Seasonality") +
                " (its shore ice pieces now leave the list themselves)";

        _instances = instances;
        _nview = AccessTools.FieldRefAccess<object, ZNetView>(nviewField);
        harmony.Patch(updateAll, new HarmonyMethod(typeof(SeasonalitySeasonChangeFix), nameof(Prefix)));
        return null;
    }

    private static void Prefix()
    {
        // Walking backwards keeps RemoveAt from shifting unvisited entries; removing index 3 of 5
        // leaves indexes 0 to 2 unchanged.
        for (int i = _instances.Count - 1; i >= 0; i--)
            if (_instances[i] is not UnityEngine.Object obj || !obj || _nview(obj) == null)
                _instances.RemoveAt(i);
    }
}
