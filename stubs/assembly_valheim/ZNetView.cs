// Stand-in for the game's network view of an object (ZNetView).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Null for an object that is not networked, such as a placement preview.
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    /// <summary>Makes this game the object's owner at once.</summary>
    public void ClaimOwnership()
    {
        if (IsOwner()) return;
        m_zdo.SetOwner(ZDO.s_localUid);
    }

    /// <summary>Asks the object's owner to run the named call; the stand-in has no network, so nothing is sent.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
    }
}
