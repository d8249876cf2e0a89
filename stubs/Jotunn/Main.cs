// Stand-in for the Jotunn library's plug-in class.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
    }
}
