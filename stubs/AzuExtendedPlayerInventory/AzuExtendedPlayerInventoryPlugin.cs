// Stand-in for the AzuExtendedPlayerInventory mod's plug-in class: it puts its preview refresh postfixes on at Awake.
using BepInEx;
using HarmonyLib;
using AzuEPI.Game.PlayerPreview;

namespace AzuEPI
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.0.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        readonly Harmony _harmony = new Harmony("Azumatt.AzuExtendedPlayerInventory");

        void Awake()
        {
            _harmony.Patch(AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.EquipItem)),
                postfix: new HarmonyMethod(typeof(PreviewInstantRefresh_EquipItem), "Postfix"));
            _harmony.Patch(AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.UnequipItem)),
                postfix: new HarmonyMethod(typeof(PreviewInstantRefresh_UnequipItem), "Postfix"));
        }
    }
}
