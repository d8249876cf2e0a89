// Stand-in for the game's network data object manager (ZDOMan): every object of the world, and the world save.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    // This peer's id, the owner of the objects it creates; the tests may make another manager.
    static long s_sessionID = 1L;

    uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    // Zones whose objects changed since the last world save.
    public HashSet<Vector2i> m_changedZones = new HashSet<Vector2i>();
    public List<ZDO> m_saveData;

    public ZDOMan(long sessionID = 1L)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    // A new object owned by this peer.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        m_changedZones.Add(zdo.GetSector());
        return zdo;
    }

    // Null once the object is destroyed.
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Only the owner destroys an object.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        if (m_objectsByID.Remove(zdo.m_uid)) m_changedZones.Add(zdo.GetSector());
        zdo.m_valid = false;
    }

    // Before a world save: copies every object, for SaveAsync to write.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_saveData = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values) m_saveData.Add(zdo.Clone());
    }

    // Writes one file per changed zone from the copies.
    public void SaveAsync(string folder)
    {
        foreach (Vector2i zone in m_changedZones)
        {
            var pkg = new ZPackage();
            foreach (ZDO zdo in m_saveData)
                if (zdo.GetSector() == zone) zdo.Save(pkg);
            File.WriteAllBytes(Path.Combine(folder, $"zone_{zone.x}_{zone.y}.zdo"), pkg.GetArray());
        }
        m_changedZones.Clear();
        m_saveData = null;
    }
}
