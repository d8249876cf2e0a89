/*
 * Lets BetterMap's location pin naming postfix run only while the minimap's location timer reads
 * at least five seconds. Apply checks BetterMap's postfix and NameLocationPins, plus the game's
 * timer field and UpdateLocationPins. It then scans the IL of UpdateLocationPins to confirm that
 * it assigns 5 to the timer. Only after all of this does it store a field ref to the timer and put
 * Prefix in front of the postfix.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

internal static class BetterMapLocationPinsFix
{
    public const string TargetGuid = "xtav1m.BetterMap";

    /// <summary>
    /// Must equal the value the game's update assigns to m_updateLocationsTimer; HasTimerReset
    /// checks this before anything is patched.
    /// </summary>
    private const float GameInterval = 5f;

    private static AccessTools.FieldRef<Minimap, float> _timer;

    public static string Apply(Harmony harmony)
    {
        Type patches = Plugin.ModType(TargetGuid, "BetterMap.Scripts.Pins.NamedPinPatches");
        MethodInfo postfix = patches == null
            ? null : AccessTools.DeclaredMethod(patches, "Minimap_UpdateLocationPins_Postfix", Type.EmptyTypes);
        Type pins = Plugin.ModType(TargetGuid, "BetterMap.Scripts.Pins.NamedPins");
        FieldInfo timer = AccessTools.DeclaredField(typeof(Minimap), "m_updateLocationsTimer");
        MethodInfo update = AccessTools.DeclaredMethod(typeof(Minimap), "UpdateLocationPins", new[] { typeof(float) });
        // The postfix must be static, void and parameterless, and NamedPins must still declare a
        // parameterless NameLocationPins.
        if (postfix is not { ReturnType: not null } || postfix.ReturnType != typeof(void) || !postfix.IsStatic
            || pins is null || AccessTools.DeclaredMethod(pins, "NameLocationPins", Type.EmptyTypes) is null)
        {
            return "BetterMap's trader pin naming has changed since this fix was written";
        }

        if (timer == null || timer.FieldType != typeof(float) || update == null)
        {
            return "the game's location pin update has changed since this fix was written";
        }

        if (!HasTimerReset(update))
        {
            return "the game's location pin update no longer resets its timer to 5 seconds";
        }

        _timer = AccessTools.FieldRefAccess<Minimap, float>(timer);

        harmony.Patch(postfix,
            prefix: new HarmonyMethod(typeof(BetterMapLocationPinsFix), nameof(Prefix)));
        return null;
    }

    /// <summary>
    /// Whether the game's location pin update assigns its timer a reset of GameInterval.
    /// </summary>
    private static bool HasTimerReset(MethodInfo update)
    {
        List<CodeInstruction> code;
        try
        {
            // Reading the original IL can throw. Any failure counts as no reset found, so Apply
            // patches nothing.
            code = PatchProcessor.GetOriginalInstructions(update);
        }
        catch
        {
            return false;
        }

        // Stops one short of the end so that code[i + 1] exists.
        for (var i = 0; i + 1 < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Ldc_R4)
            {
                continue;
            }

            // A non-float operand gives null, which never equals GameInterval.
            var value = code[i].operand as float?;
            // Matches a float 5 pushed immediately before a store into a field named
            // m_updateLocationsTimer.
            if (value == GameInterval && code[i + 1].opcode == OpCodes.Stfld
                && code[i + 1].operand is FieldInfo field
                && field.Name == "m_updateLocationsTimer")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returning false skips BetterMap's postfix. For example, a timer of 5, as right after the
    /// game assigns it, lets the postfix run, while 3.2 skips it. With no minimap instance the
    /// postfix runs as usual.
    /// </summary>
    private static bool Prefix()
    {
        var instance = Minimap.instance;
        if (instance == null)
        {
            return true;
        }

        return _timer.Invoke(instance) >= GameInterval;
    }
}
