// Stand-in for Quick Stack's list of every container seen and its search of them (QuickStackStore.ContainerFinder).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace QuickStackStore
{
    public static class ContainerFinder
    {
        public static List<Container> AllContainers = new List<Container>();

        // How many containers the last search walked past.
        public static int lastSearchedCount;

        /// <summary>Every loaded container within range of the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Container> FindContainersInRange(Vector3 point, float range)
        {
            lastSearchedCount = AllContainers.Count;
            List<Container> found = new List<Container>();
            foreach (Container container in AllContainers)
            {
                if (container == null) continue;
                if (Vector3.Distance(point, container.transform.position) <= range) found.Add(container);
            }
            return found;
        }
    }
}
