using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// The map draws its pin icons in the order of their UI elements, which is the order the pins
// were made. After each pin update, the other players' elements are moved last, and while
// TargetPortal's portal map is open, its portal pins after them.
internal static class PlayerPinsOnTopFix
{
    public const string TargetPortalGuid = "org.bepinex.plugins.targetportal";

    private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _playerPins;
    // Both null without TargetPortal, or when its portal map is not the one this fix knows.
    private static AccessTools.FieldRef<object, bool> _portalMapOpen;
    private static AccessTools.FieldRef<object, List<Minimap.PinData>> _portalPins;

    public static string Apply(Harmony harmony, ManualLogSource log)
    {
        MethodInfo update = AccessTools.DeclaredMethod(typeof(Minimap), "UpdatePins", Type.EmptyTypes);
        if (update == null ||
            AccessTools.DeclaredField(typeof(Minimap), "m_playerPins")?.FieldType != typeof(List<Minimap.PinData>) ||
            AccessTools.DeclaredField(typeof(Minimap.PinData), "m_uiElement")?.FieldType != typeof(RectTransform))
            return "the game's map pins have changed since this fix was written";

        // TargetPortal is optional: when its map has changed, the players are still moved and the
        // log says that its portal icons may end up under them.
        if (Chainloader.PluginInfos.ContainsKey(TargetPortalGuid))
        {
            Type map = Plugin.ModType(TargetPortalGuid, "TargetPortal.Map", false);
            FieldInfo open = Plugin.FieldOrNull(map, "PortalMapOpen");
            FieldInfo pins = Plugin.FieldOrNull(map, "PortalPins");
            if (open != null && open.IsStatic && open.FieldType == typeof(bool) &&
                pins != null && pins.IsStatic && pins.FieldType == typeof(List<Minimap.PinData>))
            {
                _portalMapOpen = AccessTools.FieldRefAccess<bool>(map, "PortalMapOpen");
                _portalPins = AccessTools.FieldRefAccess<List<Minimap.PinData>>(map, "PortalPins");
            }
            else
                log.LogWarning("Map: other players on top: TargetPortal's portal map has changed since this fix was written; "
                    + "while it is open, other players' icons may cover its portal icons.");
        }

        _playerPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");
        harmony.Patch(update, postfix: new HarmonyMethod(typeof(PlayerPinsOnTopFix), nameof(Postfix)));
        return null;
    }

    private static void Postfix(Minimap __instance)
    {
        // The portal pins are placed first, at the very end; the players go just before them.
        int after = _portalMapOpen != null && _portalMapOpen(null) ? MoveLast(_portalPins(null), 0) : 0;
        MoveLast(_playerPins(__instance), after);
    }

    /// <summary>
    /// Puts the pins' elements at the end of their parent in list order, ahead of the last
    /// `after` children, and returns `after` plus the elements placed. An element already in its
    /// place is not moved, so an unchanged map is not reordered on every update.
    /// </summary>
    private static int MoveLast(List<Minimap.PinData> pins, int after)
    {
        if (pins == null) return after;
        for (int i = pins.Count - 1; i >= 0; i--)
        {
            RectTransform element = pins[i]?.m_uiElement;
            if (element == null || element.parent == null) continue;
            int place = element.parent.childCount - 1 - after++;
            if (element.GetSiblingIndex() != place) element.SetSiblingIndex(place);
        }
        return after;
    }
}
