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

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner != 0 && m_owner == s_localUid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public float GetFloat(int hash, float defaultValue) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    // Changes with every update of the data by its owner.
    public uint DataRevision;
    int m_prefab;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void Set(int hash, int value) => m_ints[hash] = value;
    // A bool is kept as the number 1 or 0.
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    readonly Dictionary<string, int> m_namedInts = new Dictionary<string, int>();

    public int GetInt(string name, int defaultValue = 0) => m_namedInts.TryGetValue(name, out int value) ? value : defaultValue;
    public void Set(string name, int value) => m_namedInts[name] = value;
}
