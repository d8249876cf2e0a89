// Stand-in for the game's utility functions (Utils).
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    // Calls that ran the body below (stand-in only, so that a skipped body shows).
    public static int s_chebyshevCalls;

    public static byte[] Compress(byte[] inputArray)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(inputArray), CompressionMode.Decompress)) gzip.CopyTo(output);
        return output.ToArray();
    }

    // The largest of the three axis distances, through Mathf.Max's params array: one new float[3] a call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float ChebyshevDistance(Vector3 a, Vector3 b)
    {
        s_chebyshevCalls++;
        return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z));
    }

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

    // A prefab's name from an instance's: "Fish1(Clone)" gives "Fish1".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static string GetPrefabName(UnityEngine.GameObject gameObject) => GetPrefabName(gameObject.name);

    // Whether a transform is the given ancestor or lies under it.
    public static bool IsAncestor(UnityEngine.Transform item, UnityEngine.Transform ancestor)
    {
        for (UnityEngine.Transform t = item; t != null; t = t.parent)
            if (t == ancestor) return true;
        return false;
    }
}
