// Stand-in for the HearthBelow mod's plug-in class (underground voxel digging).
using BepInEx;

namespace HearthBelow
{
    [BepInPlugin("Azumatt.HearthBelow", "HearthBelow", "1.0.0")]
    public class HearthBelowPlugin : BaseUnityPlugin
    {
    }
}
