// Stand-in for the Adventure Backpacks mod's plug-in class.
using BepInEx;

namespace AdventureBackpacks
{
    // A version from before the mod stopped walking the equipped items list itself.
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "2.4.5")]
    public class AdventureBackpacksPlugin : BaseUnityPlugin
    {
    }
}
