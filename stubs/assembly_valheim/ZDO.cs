// Stand-in for the game's network data object (ZDO).
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    // This game's own id as an owner of objects; the host and the tests may set it.
    public static long s_localUid = 1;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public ZDOID m_uid;
    internal int m_prefab;
    internal Vector2i m_sector;

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner != 0 && m_owner == s_localUid;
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
    // Changes with every update of the data by its owner.
    public uint DataRevision;
    public int GetPrefab() => m_prefab;
    public Vector2i GetSector() => m_sector;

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
