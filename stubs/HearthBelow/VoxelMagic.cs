// Stand-in for the HearthBelow mod's voxel world (HearthBelow.VoxelMagic: VoxelWorld, VoxelZone, DistantLod).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HearthBelow.VoxelMagic
{
    public static class VoxelWorld
    {
        public static readonly Dictionary<Heightmap, VoxelZone> Zones = new Dictionary<Heightmap, VoxelZone>();

        // Counters of the steps, for the tests.
        public static int Pumps;
        public static int Syncs;

        static readonly List<VoxelZone> _order = new List<VoxelZone>();

        /// <summary>Each tick: the zones with the most dirty cells first, then the distant LOD and visibility.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PumpAllZones()
        {
            Pumps++;
            _order.Clear();
            _order.AddRange(Zones.Values);
            _order.Sort((a, b) => b._dirty.Count.CompareTo(a._dirty.Count));
            foreach (VoxelZone zone in _order) zone.Pump();
            DistantLod.Tick();
            SyncOverworldVisibility();
        }

        // Hides the overworld terrain of every zone that has been dug into.
        static void SyncOverworldVisibility()
        {
            Syncs++;
            foreach (KeyValuePair<Heightmap, VoxelZone> zone in Zones)
                if (zone.Key != null) zone.Key.enabled = zone.Value.Meshes == 0;
        }
    }

    public class VoxelZone
    {
        public HashSet<Vector3Int> _dirty = new HashSet<Vector3Int>();
        public bool _swapPending;
        public int Meshes;

        // Dirty cells are meshed into a new mesh, which is swapped in on the next pump.
        internal void Pump()
        {
            if (_swapPending)
            {
                _swapPending = false;
                Meshes++;
            }
            if (_dirty.Count > 0)
            {
                _dirty.Clear();
                _swapPending = true;
            }
        }
    }

    public static class DistantLod
    {
        public static int Ticks;

        public static void Tick() => Ticks++;
    }
}
