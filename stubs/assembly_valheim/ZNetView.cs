// Stand-in for the game's network view of an object (ZNetView).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
}
