// Stand-in for the game's network session (ZNet).
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer;
    public ZNetPeer m_serverPeer;

    public bool IsServer() => m_isServer;

    /// <summary>The peer of the server this client is connected to; none on the server itself.</summary>
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
}
