// Stand-in for the game's network session (ZNet).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_publicReferencePosition;
    public bool m_hardSaveBlock;

    public bool HardSaveBlock() => m_hardSaveBlock;

    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // The world's load begins here.
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
    public bool m_isServer;
    public ZNetPeer m_serverPeer;

    public bool IsServer() => m_isServer;

    /// <summary>The peer of the server this client is connected to; none on the server itself.</summary>
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_serverPeer;
}
