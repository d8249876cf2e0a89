// Stand-in for the game's keys of values kept in a ZDO (ZDOVars).
public static class ZDOVars
{
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    // The player who built the object; 0 for what the world placed.
    public static int s_creator = "creator".GetStableHashCode();
}
