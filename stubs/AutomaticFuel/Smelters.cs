// Stand-in for AutomaticFuel's smelter patches: the setup of each new smelter (AutomaticFuel.Patches.Smelters).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AutomaticFuel.Patches
{
    public static class Smelters
    {
        public static class BlastFurnacePatch
        {
            // The smelters found by the last setup.
            public static Smelter[] found;

            /// <summary>Runs whenever a smelter is created: finds every smelter there is.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Smelter __instance)
            {
                found = Resources.FindObjectsOfTypeAll<Smelter>();
            }
        }
    }
}
