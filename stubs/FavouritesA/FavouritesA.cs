// Stand-in for an inventory mod that keeps favourite slots and items per character in its own save file.
using BepInEx;

namespace FavouritesA
{
    [BepInPlugin("stub.FavouritesA", "FavouritesA", "1.0.0")]
    public class FavouritesAPlugin : BaseUnityPlugin
    {
    }
}
