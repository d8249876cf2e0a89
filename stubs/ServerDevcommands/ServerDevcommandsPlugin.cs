// Stand-in for the Server Devcommands mod's plug-in class.
using BepInEx;

namespace ServerDevcommands
{
    [BepInPlugin("server_devcommands", "Server devcommands", "1.0.0")]
    public class ServerDevcommandsPlugin : BaseUnityPlugin
    {
    }
}
