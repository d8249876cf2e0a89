using System;
using System.Reflection;
using HarmonyLib;

namespace ValPerfPatcher;

/// <summary>
/// The game's breeding check starts with its creature's Tameable, which some mod creatures that
/// can breed do not have, so the check fails with an error every time. Only tamed creatures
/// breed, so the check is skipped for a creature without a Tameable.
/// </summary>
internal static class UntameableProcreationFix
{
    private static AccessTools.FieldRef<Procreation, Tameable> _tameable;

    public static string Apply(Harmony harmony)
    {
        MethodInfo procreate = AccessTools.DeclaredMethod(typeof(Procreation), "Procreate", Type.EmptyTypes);
        // FieldRefAccess needs the field to be exactly Tameable.
        FieldInfo tameable = AccessTools.DeclaredField(typeof(Procreation), "m_tameable");
        if (procreate == null || tameable == null || tameable.IsStatic || tameable.FieldType != typeof(Tameable))
            return "the game's breeding has changed since this fix was written";
        _tameable = AccessTools.FieldRefAccess<Procreation, Tameable>("m_tameable");
        harmony.Patch(procreate, prefix: new HarmonyMethod(typeof(UntameableProcreationFix), nameof(Prefix)));
        return null;
    }

    /// <summary>
    /// Returning false skips the whole check: an untamed creature would stop at its first step
    /// anyway. A destroyed Tameable counts as none.
    /// </summary>
    private static bool Prefix(Procreation __instance) => _tameable(__instance) != null;
}
