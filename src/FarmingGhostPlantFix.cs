using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

/// <summary>
/// Farming's skill-level hook on a plant runs even when the plant has no network view or
/// ZDO, such as the preview of a piece being placed. Here that hook is skipped for such a
/// plant.
/// </summary>
internal static class FarmingGhostPlantFix
{
    public const string TargetGuid = "org.bepinex.plugins.farming";

    private static HarmonyLib.AccessTools.FieldRef<Plant, ZNetView> _nview;

    public static string Apply(Harmony harmony)
    {
        System.Type cls = Plugin.ModType(TargetGuid, "Farming.Farming+SaveSkillLevel", true);
        System.Reflection.MethodInfo post = cls == null ? null
            : AccessTools.DeclaredMethod(cls, "Postfix", new[] { typeof(Plant) });
        if (post == null || !post.IsStatic)
            return "Farming's plant skill hook has changed since this fix was written";
        // FieldRefAccess needs the field to be exactly ZNetView.
        if (AccessTools.DeclaredField(typeof(Plant), "m_nview")?.FieldType != typeof(ZNetView))
            return "the game's plant code has changed since this fix was written";
        _nview = AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");
        harmony.Patch(post, prefix: new HarmonyMethod(typeof(FarmingGhostPlantFix), nameof(Prefix)));
        return null;
    }

    /// <summary>
    /// Returning false skips only Farming's postfix. A plant with a view but no ZDO is skipped too.
    /// </summary>
    private static bool Prefix(Plant __0)
    {
        // A null plant is treated as having no view.
        ZNetView nview = __0 == null ? null : _nview(__0);
        return nview != null && nview.GetZDO() != null;
    }
}
