// Stand-in for the game's utility functions (Utils).
public static class Utils
{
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
