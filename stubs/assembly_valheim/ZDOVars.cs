// Stand-in for the game's network data keys (ZDOVars).
public static class ZDOVars
{
    // The player who built the object; 0 for what the world placed.
    public static int s_creator = "creator".GetStableHashCode();
}
