// Stand-in for the game's animation sync of a networked character (ZSyncAnimation).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    // The same in every run, unlike string.GetHashCode.
    public static int GetHash(string name)
    {
        int hash = 5381;
        foreach (char c in name) hash = hash * 33 + c;
        return hash;
    }

    // The owner writes the animation value to the ZDO under the key offset by 438569, on every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value)
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null || !zdo.IsOwner())
            return;
        zdo.Set(438569 + hash, value);
    }
}
