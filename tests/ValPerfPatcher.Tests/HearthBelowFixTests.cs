/*
 * Checks that the voxel world skips its per-frame pump when no zone has dirty cells or a pending
 * swap, while the distant LOD tick and the sync still run every time. Pump registers the given
 * zones under new heightmaps and runs PumpAllZones once. It returns how many times the pump, the
 * tick and the sync ran, then empties the registry.
 */
using HearthBelow.VoxelMagic;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class HearthBelowFixTests
    {
        public HearthBelowFixTests(Game game)
        {
        }

        // Pumps the world once with the zones given; returns how often the pump, the distant tick and the sync ran.
        static (int pumps, int ticks, int syncs) Pump(params VoxelZone[] zones)
        {
            var maps = new Heightmap[zones.Length];
            for (int i = 0; i < zones.Length; i++)
                VoxelWorld.Zones[maps[i] = new GameObject("zone").AddComponent<Heightmap>()] = zones[i];
            (int pumps, int ticks, int syncs) = (VoxelWorld.Pumps, DistantLod.Ticks, VoxelWorld.Syncs);
            try
            {
                VoxelWorld.PumpAllZones();
                return (VoxelWorld.Pumps - pumps, DistantLod.Ticks - ticks, VoxelWorld.Syncs - syncs);
            }
            finally
            {
                VoxelWorld.Zones.Clear();
                foreach (Heightmap map in maps) Object.Destroy(map);
            }
        }

        [Fact]
        public void IdleZonesSkipThePumpButTickAndSync()
        {
            Assert.Equal((0, 1, 1), Pump(new VoxelZone(), new VoxelZone()));
        }

        [Fact]
        public void OneZoneWithWorkRunsThePump()
        {
            var dirty = new VoxelZone();
            dirty._dirty.Add(new Vector3Int(1, 2, 3));
            Assert.Equal((1, 1, 1), Pump(new VoxelZone(), dirty));
            // The pump meshed the dirty cells; the swap it queued runs the pump again.
            Assert.True(dirty._swapPending);
            // The queued swap counts as work, so the second call pumps too, yet the cells were
            // meshed only once.
            Assert.Equal((1, 1, 1), Pump(new VoxelZone(), dirty));
            Assert.Equal(1, dirty.Meshes);
        }

        [Fact]
        public void NoZonesRunThePumpAndAZoneWithoutADirtySetIsIdle()
        {
            Assert.Equal((1, 1, 1), Pump());
            // An empty registry is not treated as idle, so the pump runs; a zone whose dirty set
            // is null is idle.
            Assert.Equal((0, 1, 1), Pump(new VoxelZone(), new VoxelZone { _dirty = null }));
        }
    }
}
