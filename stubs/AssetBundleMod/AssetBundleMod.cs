// Stand-in for a mod that loads the asset bundles shipped in its folder while it starts.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace AssetBundleMod
{
    // Its GUID sorts before braterix.ValPerfPatcher, so it loads before Plugin, whose log line counts its loads.
    [BepInPlugin("a.standin.AssetBundleMod", "AssetBundleMod", "1.0.0")]
    public class AssetBundleMod : BaseUnityPlugin
    {
        public static readonly List<AssetBundle> Bundles = new List<AssetBundle>();

        private void Awake()
        {
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Info.Location), "*.bundle"))
                Bundles.Add(AssetBundle.LoadFromFile(file));
        }
    }
}
