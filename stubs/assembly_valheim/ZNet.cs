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

    public ZNetPeer m_serverPeer;

    /// <summary>The peer of the server this client is connected to; none on the server itself.</summary>
    public ZNetPeer GetServerPeer() => s_isServer ? null : m_serverPeer;

    // Set from the menu before the session's ZNet exists: whether this peer hosts, its world, and the server it joins.
    static bool s_isServer;
    static World s_world;
    static string s_serverHost = "";
    static int s_serverHostPort;
    static ulong s_serverHostId;
    static OnlineBackendType s_onlineBackend;

    // Called when a world is started (server true) and when a join is started (server false, world null).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        s_isServer = server;
        s_world = world;
    }

    // A server by address or join code.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetServerHost(string host)
    {
        s_serverHost = host ?? "";
        s_serverHostPort = 0;
        s_serverHostId = 0;
        s_onlineBackend = OnlineBackendType.Socket;
    }

    // A server by its Steam id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetServerHost(ulong serverId)
    {
        s_serverHost = "";
        s_serverHostPort = 0;
        s_serverHostId = serverId;
        s_onlineBackend = OnlineBackendType.Steam;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetServerHost(string host, int port, OnlineBackendType backend)
    {
        s_serverHost = host ?? "";
        s_serverHostPort = port;
        s_serverHostId = 0;
        s_onlineBackend = backend;
    }

    // The server last set with SetServerHost, e.g. "Socket/example.org:2456".
    public static string GetServerString(bool includeBackend = true)
    {
        string server = s_serverHostId != 0 ? s_serverHostId.ToString()
            : s_serverHostPort > 0 ? s_serverHost + ":" + s_serverHostPort : s_serverHost;
        return includeBackend ? s_onlineBackend + "/" + server : server;
    }

    public bool IsServer() => s_isServer;
}
