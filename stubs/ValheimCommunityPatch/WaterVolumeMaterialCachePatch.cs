// Stand-in for the ValheimCommunityPatch mod's cache of water materials (WaterVolumeMaterialCachePatch).
using System.Collections.Generic;
using UnityEngine;

namespace ValheimCommunityPatch.Patches.Performance
{
    public static class WaterVolumeMaterialCachePatch
    {
        public static Dictionary<WaterVolume, Material> Cache = new Dictionary<WaterVolume, Material>();
    }
}
