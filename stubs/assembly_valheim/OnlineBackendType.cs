// Stand-in for the game's online backends (OnlineBackendType), through which a client joins a server.
public enum OnlineBackendType
{
    Steam,
    PlayFab,
    Socket,
}
