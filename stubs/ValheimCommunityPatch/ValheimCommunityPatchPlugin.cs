// Stand-in for the ValheimCommunityPatch mod's plug-in (ValheimCommunityPatchPlugin), before 0.37: no pathfinding setting.
using BepInEx;

namespace ValheimCommunityPatch
{
    [BepInPlugin("MidnightsFX.ValheimCommunityPatch", "ValheimCommunityPatch", "0.36.0")]
    public class ValheimCommunityPatchPlugin : BaseUnityPlugin
    {
    }
}
