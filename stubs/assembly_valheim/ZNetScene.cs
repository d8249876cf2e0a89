// Stand-in for the game's scene of network objects (ZNetScene).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // The prefabs objects are made from, found by the stable hash of their name (ZDO.GetPrefab).
    public List<GameObject> m_prefabs = new List<GameObject>();

    // The loaded object of each network data object.
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);

    // Makes the loaded object of a network data object near a player from its prefab; one whose prefab no
    // loaded mod registers is deleted from the world by its owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            return null;
        }
        var go = new GameObject(prefab.name);
        go.transform.position = zdo.GetPosition();
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances[zdo] = view;
        return go;
    }

    // Each frame: unloads objects whose network data is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (pair.Value != null && pair.Key.IsValid()) continue;
            if (pair.Value != null) Object.Destroy(pair.Value.gameObject);
            m_instances.Remove(pair.Key);
        }
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    // Destroys a network object: its loaded object and its network data.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            if (view == null || pair.Value != view) continue;
            m_instances.Remove(pair.Key);
            ZDOMan.instance.DestroyZDO(pair.Key);
        }
        Object.Destroy(go);
    }
}
