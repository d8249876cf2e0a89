// Stand-in for the game's network session (ZNet).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    // The world's load begins here.
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
}
