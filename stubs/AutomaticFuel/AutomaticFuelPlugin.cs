// Stand-in for AutomaticFuel's plug-in class (AutomaticFuel.AutomaticFuelPlugin).
using BepInEx;

namespace AutomaticFuel
{
    [BepInPlugin("TastyChickenLegs.AutomaticFuel", "AutomaticFuel", "1.5.6")]
    public class AutomaticFuelPlugin : BaseUnityPlugin
    {
    }
}
