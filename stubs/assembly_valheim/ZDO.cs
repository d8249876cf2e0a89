// Stand-in for the game's network data object (ZDO).
using System.Collections.Generic;

public class ZDO
{
    readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public int GetInt(string name, int defaultValue = 0) => m_ints.TryGetValue(name, out int value) ? value : defaultValue;
    public void Set(string name, int value) => m_ints[name] = value;
}
