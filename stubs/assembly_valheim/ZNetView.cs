// Stand-in for the game's network view of an object (ZNetView).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Null for an object that is not networked, such as a placement preview.
    public ZDO m_zdo;

    // The game finds or makes the object's ZDO here; the stand-in makes one that this game owns.
    void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZDOMan.GetSessionID());
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    /// <summary>Makes this game the object's owner at once.</summary>
    public void ClaimOwnership()
    {
        if (IsOwner()) return;
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>Asks the object's owner to run the named call; the stand-in has no network, so nothing is sent.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
    }
}
