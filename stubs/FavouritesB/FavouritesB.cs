// Stand-in for an inventory mod that keeps favourite slots and items per character in its own save file.
using BepInEx;

namespace FavouritesB
{
    [BepInPlugin("stub.FavouritesB", "FavouritesB", "1.0.0")]
    public class FavouritesBPlugin : BaseUnityPlugin
    {
    }
}
