// Stand-in for the game's scene of network objects (ZNetScene).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    // Makes the object of a network data object near a player; one whose prefab no loaded mod registers is
    // deleted from the world by its owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            return null;
        }
        return new GameObject(prefab.name);
    }
}
