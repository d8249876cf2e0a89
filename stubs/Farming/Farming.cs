// Stand-in for Farming's plug-in class and its hook that saves the planter's skill on a new plant (Farming.Farming).
using System.Runtime.CompilerServices;
using BepInEx;

namespace Farming
{
    [BepInPlugin("org.bepinex.plugins.farming", "Farming", "2.0.0")]
    public class Farming : BaseUnityPlugin
    {
        // The ZDO key of the skill a plant was planted with, and the planter's skill.
        public static int plantSkillHash = 0x5E11A9D3;
        public static int skillLevel = 10;

        public static class SaveSkillLevel
        {
            // Every run of the hook.
            public static int callCount;

            /// <summary>Runs for every new plant, the planting preview too: stores the skill in the plant's ZDO.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Plant __instance)
            {
                callCount++;
                __instance.m_nview.GetZDO().Set(plantSkillHash, skillLevel);
            }
        }
    }
}
