using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // AzuExtendedPlayerInventory refreshes its character preview from postfixes on Humanoid.EquipItem / UnequipItem
    // (PreviewInstantRefresh), for every humanoid. Those postfixes are unpatched and replaced by one that refreshes the
    // preview only when the local player's equipment changes.
    internal static class AzuEpiPreviewRefreshFix
    {
        private const string Ns = "AzuEPI.Game.PlayerPreview.";

        private static Action _tryRefresh;

        public static string Apply(HarmonyLib.Harmony harmony)
        {
            var previewType = Plugin.ModType("Azumatt.AzuExtendedPlayerInventory", Ns + "PlayerPreviewManager");
            var tryRefresh = previewType == null
                ? null
                : AccessTools.DeclaredMethod(previewType, "TryRefresh", Type.EmptyTypes);
            var equipItem = AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.EquipItem), new[]
                { typeof(ItemDrop.ItemData), typeof(bool) });
            var unequipItem = AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.UnequipItem), new[]
                { typeof(ItemDrop.ItemData), typeof(bool) });
            var equipPostfix = TheirPostfix(equipItem, "PreviewInstantRefresh_EquipItem", tryRefresh);
            var unequipPostfix = TheirPostfix(unequipItem, "PreviewInstantRefresh_UnequipItem", tryRefresh);
            // Every lookup and body check runs before anything is patched, so a changed mod is
            // left with its own postfixes and none of ours.
            if (tryRefresh == null || !tryRefresh.IsStatic ||
                equipItem == null || unequipItem == null || equipPostfix == null || unequipPostfix == null)
            {
                return "AzuExtendedPlayerInventory's preview refresh has changed since this fix was written";
            }

            // Bound once here so each equip change calls TryRefresh directly instead of through
            // reflection.
            _tryRefresh = AccessTools.MethodDelegate<Action>(tryRefresh);

            var ours = new HarmonyMethod(typeof(AzuEpiPreviewRefreshFix), nameof(Postfix));
            // Ours is added before theirs is removed, so if patching throws, their refresh is
            // still in place.
            harmony.Patch(equipItem, postfix: ours);
            harmony.Unpatch(equipItem, equipPostfix);
            harmony.Patch(unequipItem, postfix: ours);
            harmony.Unpatch(unequipItem, unequipPostfix);
            return null;
        }

        // Their postfix must be parameterless and consist of nothing but the TryRefresh call and a return;
        // anything else means the mod has changed.
        private static MethodInfo TheirPostfix(MethodBase target, string typeName, MethodInfo tryRefresh)
        {
            if (target == null || tryRefresh == null) return null;
            var patches = Harmony.GetPatchInfo(target);
            var postfix = patches?.Postfixes.FirstOrDefault(p =>
                p.owner == "Azumatt.AzuExtendedPlayerInventory" && p.PatchMethod.DeclaringType?.FullName == Ns + typeName)?.PatchMethod;
            if (postfix == null || postfix.GetParameters().Length != 0) return null;

            // Nops are ignored so that a body padded with them still matches the two-instruction
            // shape.
            var body = PatchProcessor.GetOriginalInstructions(postfix).Where(c => c.opcode != OpCodes.Nop).ToList();
            return body.Count == 2 && body[0].Calls(tryRefresh) && body[1].opcode == OpCodes.Ret
                ? postfix
                : null;
        }

        // Only the local player's equipment changes refresh the preview.
        private static void Postfix(Humanoid __instance)
        {
            // Unity's == treats a destroyed object as null, so the second check stops a destroyed
            // humanoid from matching an absent local player.
            if (__instance == Player.m_localPlayer && Player.m_localPlayer != null) _tryRefresh();
        }
    }
}
