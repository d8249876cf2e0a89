// Stand-in for the game's network data object (ZDO).
using System.Collections.Generic;

public class ZDO
{
    // This game's own id as an owner of objects; the host and the tests may set it.
    public static long s_localUid = 1;
    long m_owner;
    int m_prefab;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner != 0 && m_owner == s_localUid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void Set(int hash, int value) => m_ints[hash] = value;
    // A bool is kept as the number 1 or 0.
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
}
