using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Tracks the surface colliders of Seasonality's frozen water zones: added when a zone
// wakes, removed when it is destroyed. Other fixes ask this observer whether a collider or
// a water volume is frozen.
internal static class FrozenSurfaces
{
	/// <summary>
	/// Set answers lookups and List keeps the order exposed through All. A collider is in List only
	/// while it is in Set.
	/// </summary>
	private static readonly HashSet<Collider> Set = new();
	private static readonly List<Collider> List = new();
	private static readonly Dictionary<WaterVolume, Collider> ByVolume = new();
	private static AccessTools.FieldRef<object, MeshCollider> _surface;
	private static AccessTools.FieldRef<object, WaterVolume> _volume;
	private static string _problem;
	private static bool _patched;

	public static List<Collider> All => List;
	/// <summary>
	/// Raised only for a collider that was newly added, never for a repeated Awake.
	/// </summary>
	public static event System.Action<Collider> Added;

	public static bool Contains(Collider c) => c is not null && Set.Contains(c);

	// A volume counts as frozen while its frozen surface collider exists and is enabled.
	public static bool IsFrozen(WaterVolume volume) =>
		volume is not null && ByVolume.TryGetValue(volume, out Collider c)
			&& c != null && c.enabled;

	public static string Ensure(Harmony harmony)
	{
		// Patch only once; after a failure keep returning the same problem.
		if (_patched || _problem != null)
			return _problem;

		Type type = Plugin.ModType("RustyMods.Seasonality", "Seasonality.FrozenZones", true);
		var awake = type == null ? null : AccessTools.DeclaredMethod(type, "Awake", Type.EmptyTypes);
		var destroy = type == null ? null : AccessTools.DeclaredMethod(type, "OnDestroy", Type.EmptyTypes);
		FieldInfo surfaceField = Plugin.FieldOrNull(type, "m_surfaceCollider");
		FieldInfo volumeField = Plugin.FieldOrNull(type, "m_waterVolume");
		// The fields must be instance fields of exactly these types, because they are read off the
		// zone instance through untyped field refs.
		if (awake == null || destroy == null
			|| surfaceField == null || surfaceField.IsStatic || surfaceField.FieldType != typeof(MeshCollider)
			|| volumeField == null || volumeField.IsStatic || volumeField.FieldType != typeof(WaterVolume))
			return _problem = "Seasonality's frozen water has changed since this fix was written";

		_surface = AccessTools.FieldRefAccess<object, MeshCollider>(surfaceField);
		_volume = AccessTools.FieldRefAccess<object, WaterVolume>(volumeField);
		harmony.Patch(awake,
			postfix: new HarmonyMethod(typeof(FrozenSurfaces), nameof(AwakePostfix)));
		harmony.Patch(destroy,
			prefix: new HarmonyMethod(typeof(FrozenSurfaces), nameof(DestroyPrefix)));
		_patched = true;
		return null;
	}

	private static void AwakePostfix(object __instance)
	{
		var surface = _surface(__instance);
		// A null or already known surface adds nothing and raises no event.
		if (surface == null || !Set.Add(surface)) return;
		List.Add(surface);
		var volume = _volume(__instance);
		if (volume != null)
			ByVolume[volume] = surface;
		Added?.Invoke(surface);
	}

	private static void DestroyPrefix(object __instance)
	{
		var surface = _surface(__instance);
		// Uses a reference check rather than Unity's ==, so a collider that Unity has already
		// destroyed is still removed.
		if (surface is null) return;
		if (Set.Remove(surface)) List.Remove(surface);
		var volume = _volume(__instance);
		if (volume is not null)
			ByVolume.Remove(volume);
	}
}
