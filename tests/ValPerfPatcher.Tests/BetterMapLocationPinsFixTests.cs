using BetterMap.Scripts.Pins;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class BetterMapLocationPinsFixTests
    {
        public BetterMapLocationPinsFixTests(Game game)
        {
        }

        // Frames of 0.1 s: the game's pin update, then BetterMap's hook on it; returns the naming passes.
        static int Frames(Minimap map, int count)
        {
            int before = NamedPins.namingCount;
            for (int i = 0; i < count; i++)
            {
                if (map != null) map.UpdateLocationPins(0.1f);
                NamedPinPatches.Minimap_UpdateLocationPins_Postfix();
            }
            return NamedPins.namingCount - before;
        }

        [Fact]
        public void PinsAreNamedOnlyWhenTheGameRefreshesThem()
        {
            Minimap instance = Minimap.instance;
            try
            {
                // 8 s: the game refreshes at the first frame and 5 s later.
                Assert.Equal(2, Frames(new GameObject("map").AddComponent<Minimap>(), 80));
                // No map: BetterMap is not held back.
                Minimap.instance = null;
                Assert.Equal(3, Frames(null, 3));
            }
            finally
            {
                Minimap.instance = instance;
            }
        }
    }
}
