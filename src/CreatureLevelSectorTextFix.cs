using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

/// <summary>
/// Creature Level &amp; Loot Control updates the minimap's sector text in a postfix.
/// Here that pass is skipped while the sector text object is the same one it was at the
/// last pass and the interval hasn't elapsed since then.
/// </summary>
internal static class CreatureLevelSectorTextFix
{
    public const string TargetGuid = "org.bepinex.plugins.creaturelevelcontrol";

    /// <summary>
    /// Zero or less turns the skip off, and every pass runs.
    /// </summary>
    public static float IntervalSeconds = 0.25f;

    private static FieldInfo _text;
    private static object _lastText;
    private static float _next;

    public static string Apply(Harmony harmony)
    {
        System.Type sector = Plugin.ModType(TargetGuid, "CreatureLevelControl.CreatureSector", true);
        System.Type nested = sector == null ? null
            : AccessTools.Inner(sector, "PatchMinimapSectorUpdate");
        MethodInfo handler = nested == null ? null
            : AccessTools.Method(nested, "Postfix", System.Type.EmptyTypes);
        _text = sector == null ? null
            : AccessTools.Field(sector, "minimapSectorText");
        if (handler == null || handler.ReturnType != typeof(void)
            || _text == null || !_text.IsStatic)
            return "Creature Level & Loot Control's minimap level code has changed since this fix was written";

        harmony.Patch(handler, prefix: new HarmonyMethod(typeof(CreatureLevelSectorTextFix),
            nameof(Prefix)));
        return null;
    }

    /// <summary>Returns false to skip the pass while the text is unchanged within the interval.</summary>
    private static bool Prefix()
    {
        if (IntervalSeconds <= 0f) return true;
        object text = _text.GetValue(null);
        // Unscaled time, so pausing or a changed time scale doesn't stretch the interval.
        float time = Time.unscaledTime;
        // A null text is never treated as unchanged, and a new text object runs at once. With 0.25
        // s, passes at 10.0 s and 10.3 s run but one at 10.1 s is skipped.
        if (text != null && text == _lastText && time < _next) return false;
        _lastText = text;
        _next = time + IntervalSeconds;
        return true;
    }
}
