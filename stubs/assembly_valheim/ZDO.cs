// Stand-in for the game's network data object (ZDO).
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    int m_prefab;
    Vector3 m_position;
    long m_owner;
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    // Cleared when ZDOMan destroys it.
    internal bool m_valid = true;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}
