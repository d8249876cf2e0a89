// Stand-in for the game's keys of values kept in a ZDO (ZDOVars).
public static class ZDOVars
{
    public static readonly int s_velHash = Hash("vel");
    public static readonly int s_scaleHash = Hash("scale");

    // The same in every run, unlike string.GetHashCode.
    static int Hash(string name)
    {
        int hash = 5381;
        foreach (char c in name) hash = hash * 33 + c;
        return hash;
    }
}
