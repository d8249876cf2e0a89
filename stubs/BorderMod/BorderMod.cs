// Stand-in for an inventory mod that draws a border on slots: a postfix on InventoryGrid.UpdateGui looks up each
// slot's "border" child with Utils.FindChild every time the grid is redrawn.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BorderMod
{
    [BepInPlugin("stub.BorderMod", "BorderMod", "1.0.0")]
    public class BorderModPlugin : BaseUnityPlugin
    {
        readonly Harmony _harmony = new Harmony("stub.BorderMod");

        void Awake()
        {
            _harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)),
                postfix: new HarmonyMethod(typeof(GridBorders), nameof(GridBorders.Postfix)));
        }
    }

    public static class GridBorders
    {
        // The border of every slot is shown while its slot holds an item.
        public static void Postfix(InventoryGrid __instance)
        {
            Transform root = __instance.m_gridRoot;
            if (root == null) return;
            int items = __instance.m_inventory?.GetAllItems().Count ?? 0;
            for (int i = 0; i < root.childCount; i++) ShowBorder(root.GetChild(i), i < items);
        }

        static void ShowBorder(Transform slot, bool show)
        {
            Transform border = Utils.FindChild(slot, "border", Utils.IterativeSearchType.DepthFirst);
            if (border != null) border.gameObject.SetActive(show);
        }
    }
}
