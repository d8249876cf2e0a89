// Stand-in for Unity's navigation mesh links (UnityEngine.AI: NavMesh, NavMeshLinkData, NavMeshLinkInstance).
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshLinkData
    {
    }

    public struct NavMeshLinkInstance
    {
        internal int id;
    }

    public static class NavMesh
    {
        // Unity holds at most this many links at once.
        const int MaxLinks = 65535;
        static readonly HashSet<int> Links = new HashSet<int>();
        static int _nextId;

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            if (Links.Count >= MaxLinks)
            {
                Debug.LogError("Failed to add a navigation link: " + MaxLinks + " links exist.");
                return default;
            }
            Links.Add(++_nextId);
            return new NavMeshLinkInstance { id = _nextId };
        }

        public static void RemoveLink(NavMeshLinkInstance handle) => Links.Remove(handle.id);
    }
}
