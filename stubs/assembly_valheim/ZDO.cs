// Stand-in for the game's network data object (ZDO): an object's data, its owner and the zone it lies in.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal Vector2i m_sector;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<string, int> m_namedInts = new Dictionary<string, int>();
    // Cleared when ZDOMan destroys it.
    internal bool m_valid = true;
    // Changes with every update of the data by its owner.
    public uint DataRevision;

    public ZDO()
    {
    }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector2i GetSector() => m_sector;
    public Vector3 GetPosition() => m_position;

    // A move marks the zone left and the zone entered, to be written by the next world save.
    public void SetPosition(Vector3 pos)
    {
        ZDOMan.instance?.m_changedZones.Add(m_sector);
        m_position = pos;
        m_sector = ZoneSystem.GetZone(pos);
        ZDOMan.instance?.m_changedZones.Add(m_sector);
    }

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public float GetFloat(int hash, float defaultValue) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    // A bool is kept as the number 1 or 0.
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public int GetInt(string name, int defaultValue = 0) => m_namedInts.TryGetValue(name, out int value) ? value : defaultValue;
    public void Set(string name, int value) => m_namedInts[name] = value;

    // A copy of what Save writes, for a world save to write later.
    public ZDO Clone() => (ZDO)MemberwiseClone();

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid.UserID);
        pkg.Write((long)m_uid.ID);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
    }
}
