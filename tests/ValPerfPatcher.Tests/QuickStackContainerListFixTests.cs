/*
 * Tests the quick stack container search. A search removes destroyed containers from the shared
 * list, and it returns only the live ones within range of the point. The static list is swapped
 * for a test list and then restored.
 */
using System.Collections.Generic;
using QuickStackStore;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class QuickStackContainerListFixTests
    {
        public QuickStackContainerListFixTests(Game game)
        {
        }

        static Container At(float x)
        {
            var chest = new GameObject("chest").AddComponent<Container>();
            chest.transform.position = new Vector3(x, 0f, 0f);
            return chest;
        }

        [Fact]
        public void UnloadedContainersLeaveTheListAndTheSameAreFound()
        {
            // AllContainers is static and shared, so the test puts the old list back in the
            // finally block.
            List<Container> was = ContainerFinder.AllContainers;
            Container[] chests = { At(1f), At(2f), At(3f), At(50f) };
            ContainerFinder.AllContainers = new List<Container>(chests);
            try
            {
                Object.Destroy(chests[1]);
                // Within 10 m of the origin are x = 1 and x = 3; the destroyed chest at 2 is
                // skipped and 50 is out of range.
                Assert.Equal(new[] { chests[0], chests[2] }, ContainerFinder.FindContainersInRange(Vector3.zero, 10f));
                // Three live containers were searched, because the destroyed one had already been
                // removed.
                Assert.Equal(3, ContainerFinder.lastSearchedCount);
                // The destroyed chest is gone from the shared list; the one out of range stays in
                // it.
                Assert.Equal(new[] { chests[0], chests[2], chests[3] }, ContainerFinder.AllContainers);
            }
            finally
            {
                ContainerFinder.AllContainers = was;
            }
        }
    }
}
