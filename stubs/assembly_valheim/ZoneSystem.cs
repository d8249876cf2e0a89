// Stand-in for the game's zone system (ZoneSystem).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    // The height of the terrain under a point; 0 where there is none.
    public float GetGroundHeight(Vector3 point) =>
        Physics.Raycast(new Vector3(point.x, 10000f, point.z), Vector3.down, out RaycastHit hit, 20000f,
            LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) ? hit.point.y : 0f;

    // Every plant the world places, the game's own and those mods add.
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    // One vegetation entry: a prefab placed in groups of m_groupSizeMin to m_groupSizeMax plants, spread over m_groupRadius.
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
    }

    // Places one group of every entry in the 64 m zone around zoneCenter and adds the new objects to spawnedObjects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceVegetation(Vector3 zoneCenter, int seed, List<ZDO> spawnedObjects)
    {
        var random = new System.Random(seed);
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (veg == null || veg.m_prefab == null) continue;
            int count = random.Next(veg.m_groupSizeMin, Math.Max(veg.m_groupSizeMin, veg.m_groupSizeMax) + 1);
            var center = new Vector3(zoneCenter.x + (float)(random.NextDouble() * 64.0 - 32.0), zoneCenter.y,
                zoneCenter.z + (float)(random.NextDouble() * 64.0 - 32.0));
            for (int n = 0; n < count; n++)
            {
                double angle = random.NextDouble() * 2.0 * Math.PI;
                float distance = (float)random.NextDouble() * veg.m_groupRadius;
                var position = new Vector3(center.x + (float)Math.Cos(angle) * distance, center.y,
                    center.z + (float)Math.Sin(angle) * distance);
                spawnedObjects.Add(ZDOMan.instance.CreateNewZDO(position, veg.m_prefab.name.GetStableHashCode()));
            }
        }
    }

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
