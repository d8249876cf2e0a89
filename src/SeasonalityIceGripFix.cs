using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Seasonality makes characters slip on frozen water; for everything but players its answer is
// put back to the one the game gave
internal static class SeasonalityIceGripFix
{
    public static string Apply(Harmony harmony)
    {
        // The patched method sits on a nested class, hence the "+".
        var type = Plugin.ModType("RustyMods.Seasonality", "Seasonality.FrozenZones+Character_UpdateWalking_Patch", true);
        var target = type == null ? null : AccessTools.DeclaredMethod(type, "ForceSlipOnWater", new[] { typeof(Character), typeof(bool) });
        if (target == null || !target.IsStatic || target.ReturnType != typeof(bool))
            return "Seasonality's ice slipping has changed since this fix was written";
        harmony.Patch(target, postfix: new HarmonyMethod(typeof(SeasonalityIceGripFix), nameof(Postfix)));
        return null;
    }

    /// <summary>
    /// Overrides Seasonality's answer only when it changed the game's value. Players and a null
    /// instance keep the slip.
    /// </summary>
    private static void Postfix(Character instance, bool originalValue, ref bool __result)
    {
        if (__result != originalValue && instance != null && !instance.IsPlayer())
            __result = originalValue;
    }
}
