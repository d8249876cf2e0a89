// Stand-in for Longship Upgrades' plug-in class, its ship check and its mast speed limit (LongshipUpgrades.LongshipUpgrades).
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace LongshipUpgrades
{
    [BepInPlugin("shudnal.LongshipUpgrades", "Longship Upgrades", "1.0.0")]
    public class LongshipUpgrades : BaseUnityPlugin
    {
        // Every ship check made.
        public static int isControlledCount;

        /// <summary>Whether the component belongs to a longship, told from its object's name.</summary>
        public static bool IsControlledComponent(Component component)
        {
            isControlledCount++;
            return component != null
                && component.gameObject.name.Replace("(Clone)", "").Trim() == LongshipCustomizableParts.prefabName;
        }

        public static class Ship_UpdateControlls_SpeedLimitWithoutMast
        {
            /// <summary>Runs before every ship's control update: a longship without its mast sails no faster than slow.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Ship __instance)
            {
                if (!IsControlledComponent(__instance)) return;
                ZNetView nview = __instance.m_nview;
                if (nview == null || !nview.IsValid()) return;
                if (__instance.IsSailUp() && nview.GetZDO().GetBool(LongshipCustomizableParts.s_mastRemoved))
                    __instance.m_speed = Ship.Speed.Slow;
            }
        }
    }
}
