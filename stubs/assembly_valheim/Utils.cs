// Stand-in for the game's utility functions (Utils).
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst,
    }

    /// <summary>The first descendant of parent (not parent itself) with that name, or null.</summary>
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType)
    {
        if (parent == null) return null;
        var pending = new List<Transform> { parent };
        while (pending.Count > 0)
        {
            // Breadth first takes the oldest entry, depth first the newest.
            int at = searchType == IterativeSearchType.BreadthFirst ? 0 : pending.Count - 1;
            Transform t = pending[at];
            pending.RemoveAt(at);
            if (t != parent && t.name == name) return t;
            if (searchType == IterativeSearchType.BreadthFirst)
                for (int i = 0; i < t.childCount; i++) pending.Add(t.GetChild(i));
            else
                for (int i = t.childCount - 1; i >= 0; i--) pending.Add(t.GetChild(i));
        }
        return null;
    }
}
