// Stand-in for the game's network data object id (ZDOID).
public struct ZDOID
{
}
