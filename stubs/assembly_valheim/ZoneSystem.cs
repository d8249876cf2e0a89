// Stand-in for the game's zone system (ZoneSystem).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    // The locations that the game and the loaded mods register.
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    // Reads the world's location records; a record whose location is not registered is dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLocations(ZPackage pkg)
    {
        m_locationInstances.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            Vector3 position = pkg.ReadVector3();
            bool placed = pkg.ReadBool();
            ZoneLocation location = GetLocation(name);
            if (location != null)
                m_locationInstances[GetZone(position)] =
                    new LocationInstance { m_location = location, m_position = position, m_placed = placed };
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLocations(ZPackage pkg)
    {
        pkg.Write(m_locationInstances.Count);
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            pkg.Write(location.m_location.m_prefabName);
            pkg.Write(location.m_position);
            pkg.Write(location.m_placed);
        }
    }
}
