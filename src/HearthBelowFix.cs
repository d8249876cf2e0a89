/*
 * Apply reads the static Zones dictionary once and binds field accessors for _dirty and
 * _swapPending. It also binds a delegate to the static SyncOverworldVisibility, then puts the
 * prefix first in line on PumpAllZones. The prefix lets the original run when there are no zones,
 * or when any zone has a pending swap or a non-empty dirty set. Otherwise it makes the two
 * remaining calls itself and returns false, so the original does not run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VoxelWorld = HearthBelow.VoxelMagic.VoxelWorld;
using VoxelZone = HearthBelow.VoxelMagic.VoxelZone;
using DistantLod = HearthBelow.VoxelMagic.DistantLod;

namespace ValPerfPatcher;

// HearthBelow's VoxelWorld.PumpAllZones goes over every zone each tick. When no zone has a
// pending swap or dirty cells, skip it and run only the distant LOD tick and the overworld
// visibility sync.
// Registered only when the optional target is installed.
internal static class HearthBelowFix
{
	public const string TargetGuid = "ExampleAuthor.HearthBelow";
	private static object _zones;
	private static object _dirty;
	private static object _swapPending;
	private static Action _syncOverworldVisibility;

	public static string Apply(Harmony harmony)
	{
		MethodInfo target = AccessTools.Method(typeof(VoxelWorld), "PumpAllZones");
		FieldInfo zones = AccessTools.Field(typeof(VoxelWorld), "Zones");
		MethodInfo sync = AccessTools.Method(typeof(VoxelWorld), "SyncOverworldVisibility");
		if (target == null || zones == null || sync == null)
			return "HearthBelow's code has changed since this fix was written";
		if (AccessTools.Field(typeof(VoxelZone), "_dirty")?.FieldType
				!= typeof(HashSet<Vector3Int>)
			|| AccessTools.Field(typeof(VoxelZone), "_swapPending")?.FieldType != typeof(bool))
			return "HearthBelow's zone fields have changed since this fix was written";

		// Only the dictionary instance held at this moment is kept, and the prefix walks that same
		// instance on every call.
		_zones = (Dictionary<Heightmap, VoxelZone>)zones.GetValue(null);
		_dirty = AccessTools.FieldRefAccess<VoxelZone, HashSet<Vector3Int>>("_dirty");
		_swapPending = AccessTools.FieldRefAccess<VoxelZone, bool>("_swapPending");
		_syncOverworldVisibility =
			AccessTools.MethodDelegate<Action>(sync, null, true);
		harmony.Patch(target,
			prefix: new HarmonyMethod(typeof(HearthBelowFix),
				nameof(Prefix)) { priority = Priority.First });
		return null;
	}

	private static bool Prefix()
	{
		var zones = (Dictionary<Heightmap, VoxelZone>)_zones;
		if (zones == null || zones.Count == 0) return true;
		var pendingSwap = (AccessTools.FieldRef<VoxelZone, bool>)_swapPending;
		var dirtySet = (AccessTools.FieldRef<VoxelZone, HashSet<Vector3Int>>)_dirty;
		foreach (VoxelZone zone in zones.Values)
		{
			// A null zone does not force the original to run; it is simply passed over.
			if (zone is null) continue;
			if (pendingSwap(zone)) return true;
			HashSet<Vector3Int> dirty = dirtySet(zone);
			if (dirty != null && dirty.Count > 0) return true;
		}

		// This line is reached only when every zone is idle, and returning false below stops
		// PumpAllZones itself from running.
		DistantLod.Tick();
		_syncOverworldVisibility();
		return false;
	}
}
