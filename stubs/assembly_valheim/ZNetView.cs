// Stand-in for the game's network view of an object (ZNetView).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    // The game finds or makes the object's ZDO here; the stand-in makes one that this game owns.
    void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZDO.s_localUid);
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}
