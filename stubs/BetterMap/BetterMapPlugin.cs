// Stand-in for BetterMap's plug-in class (BetterMap.BetterMapPlugin).
using BepInEx;

namespace BetterMap
{
    [BepInPlugin("xtav1m.BetterMap", "BetterMap", "1.0.0")]
    public class BetterMapPlugin : BaseUnityPlugin
    {
    }
}
