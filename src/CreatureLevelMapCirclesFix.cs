/*
 * Finds the mod's minimap circle class, its postfix, its static drawing method, three static
 * Color[] fields and two config entries, and checks their types. It also checks the IL: the
 * drawing must read both settings, and the postfix must call the drawing and store all three
 * fields. Only then are two prefixes installed. PostfixPrefix replaces the postfix by nulling the
 * colour fields and calling the drawing through a delegate. DrawPrefix runs before the drawing and
 * either refills those fields from the minimap textures or skips it. The colour fields are the
 * state shared by both prefixes and the mod's drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

/// <summary>
/// Creature Level &amp; Loot Control draws world level distance circles on the minimap.
/// Here the mod's minimap postfix is replaced. It now clears the stored original map,
/// forest and height colours and then calls the drawing.
/// When no colours are stored, the drawing takes fresh copies from the minimap's textures
/// and runs. It is skipped when the circles are not shown or there is no minimap.
/// </summary>
internal static class CreatureLevelMapCirclesFix
{
    private const string Circles = "CreatureLevelControl.WorldLevelMinimapCircles";
    /// <summary>
    /// Static fields on the mod's class holding copies of minimap pixels; null means nothing is
    /// stored and DrawPrefix refills them.
    /// </summary>
    private static FieldInfo _mapColors, _forestColors, _heightColors;
    /// <summary>
    /// Typed as ConfigEntryBase because the entries' enum types belong to the mod; Shown compares
    /// their values by name.
    /// </summary>
    private static ConfigEntryBase _factor, _show;
    private static Action<Minimap> _draw;
    /// <summary>
    /// Typed accessors for Minimap's texture fields, read in DrawPrefix without a reflection lookup
    /// per call.
    /// </summary>
    private static AccessTools.FieldRef<Minimap, Texture2D> _forestTexture, _heightTexture;

    public static string Apply(Harmony harmony)
    {
        System.Type circles = Plugin.ModType("org.bepinex.plugins.creaturelevelcontrol", Circles, true);
        System.Type control = Plugin.ModType("org.bepinex.plugins.creaturelevelcontrol", "CreatureLevelControl.CreatureLevelControl", true);
        // Every lookup is chained off circles or control, so one missing type nulls all that
        // derives from it and the single check below reports it.
        System.Type nested = circles == null ? null
            : AccessTools.Inner(circles, "PatchMinimapCircles");
        MethodInfo postfix = nested == null ? null
            : AccessTools.DeclaredMethod(nested, "Postfix", new[] { typeof(Minimap) });
        MethodInfo draw = circles == null ? null
            : AccessTools.DeclaredMethod(circles, "DrawDistanceLevelCircles", new[] { typeof(Minimap) });
        _mapColors = circles == null ? null
            : AccessTools.DeclaredField(circles, "originalMapColors");
        _forestColors = circles == null ? null
            : AccessTools.DeclaredField(circles, "originalForestColors");
        _heightColors = circles == null ? null
            : AccessTools.DeclaredField(circles, "originalHeightColors");
        FieldInfo factor = control == null ? null
            : AccessTools.DeclaredField(control, "difficultySecondFactor");
        FieldInfo show = control == null ? null
            : AccessTools.DeclaredField(control, "displayDistanceFromSpawnCircles");
        FieldInfo forestTexture = AccessTools.DeclaredField(typeof(Minimap), "m_forestMaskTexture");
        FieldInfo heightTexture = AccessTools.DeclaredField(typeof(Minimap), "m_heightTexture");
        // DrawPrefix stores GetPixels results into the colour fields, and the delegate needs a
        // static method taking a Minimap, so these checks match what the prefixes rely on.
        if (postfix == null || draw == null || !draw.IsStatic
            || factor == null || show == null
            || forestTexture == null || forestTexture.FieldType != typeof(Texture2D)
            || heightTexture == null || heightTexture.FieldType != typeof(Texture2D)
            || new[] { _mapColors, _forestColors, _heightColors }.Any(f => f == null
                || !f.IsStatic || f.FieldType != typeof(Color[])))
            return "Creature Level & Loot Control's map circles have changed since this fix was written";

        _factor = factor.GetValue(null) as ConfigEntryBase;
        _show = show.GetValue(null) as ConfigEntryBase;
        // Enum.IsDefined by name confirms that "Distance" and "On" exist, because Shown compares
        // the boxed values' ToString output with exactly those names.
        if (_factor == null || _show == null
            || !Enum.IsDefined(_factor.SettingType, "Distance") || !Enum.IsDefined(_show.SettingType, "On"))
            return "Creature Level & Loot Control's map circle settings have changed since this fix was written";
        // Reading IL can throw; the exception becomes a returned message instead of escaping
        // Apply.
        try
        {
            List<CodeInstruction> drawing = PatchProcessor.GetOriginalInstructions(draw);
            List<CodeInstruction> postfixCode = PatchProcessor.GetOriginalInstructions(postfix);
            // These are the behaviours PostfixPrefix takes over: the postfix calling the drawing
            // and writing each colour field, and the drawing reading both settings.
            if (!drawing.Any(c => c.LoadsField(factor)) || !drawing.Any(c => c.LoadsField(show))
                || !postfixCode.Any(c => c.Calls(draw))
                || new[] { _mapColors, _forestColors, _heightColors }
                    .Any(f => !postfixCode.Any(c => c.StoresField(f))))
                return "Creature Level & Loot Control's map circles have changed since this fix was written";
        }
        catch (Exception e)
        {
            return "could not read Creature Level & Loot Control's map circles (" + e.Message + ")";
        }
        // Built only after every check has passed, so a failed Apply leaves these unset and
        // patches nothing.
        _draw = AccessTools.MethodDelegate<Action<Minimap>>(draw);
        _forestTexture = AccessTools.FieldRefAccess<Minimap, Texture2D>(forestTexture);
        _heightTexture = AccessTools.FieldRefAccess<Minimap, Texture2D>(heightTexture);

        // The postfix's prefix returns false, so the postfix body never runs; the drawing itself
        // stays patched and is gated by DrawPrefix.
        harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(CreatureLevelMapCirclesFix),
            nameof(PostfixPrefix)));
        harmony.Patch(draw, prefix: new HarmonyMethod(typeof(CreatureLevelMapCirclesFix),
            nameof(DrawPrefix)));
        return null;
    }

    private static bool Shown()
    {
        // Both must match; a null BoxedValue yields null, which fails the comparison. Example:
        // factor set to Distance but show not set to On returns false.
        return _factor.BoxedValue?.ToString() == "Distance" && _show.BoxedValue?.ToString() == "On";
    }

    /// <summary>
    /// __0 binds to the first argument by position, so the mod's parameter name does not matter.
    /// </summary>
    private static bool PostfixPrefix(Minimap __0)
    {
        // Clearing all three first makes DrawPrefix take fresh pixel copies on this pass.
        _mapColors.SetValue(null, null);
        _forestColors.SetValue(null, null);
        _heightColors.SetValue(null, null);
        _draw(__0);
        return false;
    }

    private static bool DrawPrefix(Minimap __0)
    {
        // Colours already stored: the mod's drawing uses them as they are.
        if (_mapColors.GetValue(null) != null) return true;
        // With no stored colours and either no minimap or the circles hidden, the drawing is
        // skipped and the fields stay null, so the next pass checks again.
        if (__0 == null || !Shown()) return false;
        // Only _mapColors is tested above, so all three fields are filled together here: map
        // pixels from m_mapTexture, and forest and height pixels through the cached accessors.
        _mapColors.SetValue(null, __0.m_mapTexture.GetPixels());
        _forestColors.SetValue(null, _forestTexture(__0).GetPixels());
        _heightColors.SetValue(null, _heightTexture(__0).GetPixels());
        return true;
    }
}
