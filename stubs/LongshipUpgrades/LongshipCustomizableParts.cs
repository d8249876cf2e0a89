// Stand-in for Longship Upgrades' customisable longship parts: the longship's prefab hash and the ZDO key of a removed mast (LongshipUpgrades.LongshipCustomizableParts).
using UnityEngine;

namespace LongshipUpgrades
{
    public class LongshipCustomizableParts : MonoBehaviour
    {
        public const string prefabName = "VikingShip";

        public static int prefabInt = StableHash(prefabName);
        public static int s_mastRemoved = StableHash("MastRemoved");

        // The same number for the same text in every run.
        static int StableHash(string text)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in text) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }
    }
}
