// Stand-in for the game's network view of an object (ZNetView).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    // A new object gets its own data, owned here.
    private void Awake()
    {
        if (m_zdo == null) m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}
