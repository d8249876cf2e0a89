// Stand-in for the game's network data object manager (ZDOMan).
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    // The session's manager; sessionID is this peer's id, the owner of the objects it creates.
    public ZDOMan(long sessionID = 1L)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    // A new object owned by this peer.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    // Null once the object is destroyed.
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Only the owner destroys an object.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }
}
