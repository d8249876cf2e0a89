// Stand-in for the game's path-finding (Pathfinding): area tiles joined by navigation links.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public class NavMeshTile
    {
        // When the tile was last used (Time.time).
        public float m_pokeTime;
        public List<NavMeshLinkInstance> m_links = new List<NavMeshLinkInstance>();
    }

    public static Pathfinding instance;

    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();

    private void Awake() => instance = this;

    // Drops every tile nobody has used for 60 s, with its links.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TimeoutTiles()
    {
        float now = Time.time;
        foreach (Vector3Int key in new List<Vector3Int>(m_tiles.Keys))
        {
            if (now - m_tiles[key].m_pokeTime <= 60f) continue;
            ClearLinks(m_tiles[key]);
            m_tiles.Remove(key);
        }
    }

    public void ClearLinks(NavMeshTile tile)
    {
        foreach (NavMeshLinkInstance link in tile.m_links) NavMesh.RemoveLink(link);
        tile.m_links.Clear();
    }
}
