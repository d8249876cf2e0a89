// Stand-in for the Seasonality mod's fall colours (RandomColors), added to the tree prefabs when the scene wakes.
using System.Collections.Generic;
using UnityEngine;

namespace Seasonality
{
    public class RandomColors : MonoBehaviour
    {
        public static class ZNetScene_Awake_Patch
        {
            // Stand-in: the tree prefabs of the scene.
            public static readonly List<GameObject> m_trees = new List<GameObject>();

            public static void Postfix(ZNetScene __instance)
            {
                foreach (GameObject tree in m_trees) tree.AddComponent<RandomColors>();
            }
        }
    }
}
