/*
 * Apply checks the ConformRing signature and the field types, then adds a prefix and a postfix
 * that share one table of entries. On a close-enough repeat call, the prefix fills the projector's
 * arrays and result from the table and skips the original. The postfix stores a new entry only
 * after the original has really run, and __state tells it which case happened.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HearthBelow.Digging;
using UnityEngine;

namespace ValPerfPatcher;

// HearthBelow's DigProjector.ConformRing is called again and again with the same inputs
// while the dig preview is shown. Cache its result and ring arrays for identical recent
// inputs and copy them back instead of recomputing; the outputs are copied so the cache
// never shares the projector's own arrays.
// Registered only when the optional target is installed.
internal static class HearthBelowDigPreviewFix
{
	public const string TargetGuid = "ExampleAuthor.HearthBelow";
	private const int Rays = 48;
	private const int MaxEntries = 32;
	private const float MaxAge = 0.2f;
	private const float SameDistance = 0.01f;
	private const float SameDirectionDot = 0.99995f;
	/// <summary>
	/// These hold typed field accessors stored as object; Ring and Valid cast them back before each
	/// read.
	/// </summary>
	private static object _ring;
	private static object _valid;

	private sealed class Entry
	{
		public Vector3 Center, Normal, Right;
		public float Scale, Probe, Radius, Time;
		public bool Result;
		public readonly Vector3[] Ring = new Vector3[Rays];
		public readonly bool[] Valid = new bool[Rays];
	}

	/// <summary>
	/// Each entry is keyed by the projector's instance ID together with scale, so one projector
	/// called with several scales keeps a separate entry for each scale.
	/// </summary>
	private static readonly Dictionary<(int instance, float scale), Entry> Cache = new();

	public static string Apply(Harmony harmony)
	{
		MethodInfo target = AccessTools.Method(typeof(DigProjector), "ConformRing",
			new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(Vector3),
				typeof(float), typeof(float) });
		if (target == null || target.ReturnType != typeof(bool))
			return "HearthBelow's dig preview has changed since this fix was written";
		if (AccessTools.Field(typeof(DigProjector), "_ring")?.FieldType != typeof(Vector3[])
			|| AccessTools.Field(typeof(DigProjector), "_valid")?.FieldType != typeof(bool[])
			|| AccessTools.Field(typeof(DigProjector), nameof(DigProjector.Radius))?
				.FieldType != typeof(float))
			return "HearthBelow's dig preview fields have changed since this fix was written";

		_ring = AccessTools.FieldRefAccess<DigProjector, Vector3[]>("_ring");
		_valid = AccessTools.FieldRefAccess<DigProjector, bool[]>("_valid");
		harmony.Patch(target,
			prefix: new HarmonyMethod(typeof(HearthBelowDigPreviewFix), nameof(Prefix)),
			postfix: new HarmonyMethod(typeof(HearthBelowDigPreviewFix), nameof(Postfix)));
		return null;
	}

	private static Vector3[] Ring(DigProjector p) { return ((AccessTools.FieldRef<DigProjector, Vector3[]>)_ring)(p); }
	private static bool[] Valid(DigProjector p) { return ((AccessTools.FieldRef<DigProjector, bool[]>)_valid)(p); }

	private static bool Same(Entry e, Vector3 center, Vector3 normal, Vector3 right,
		float scale, float probe, float radius)
	{
		// An entry matches only if it was stored within MaxAge (0.2 s) of unscaled time, has
		// exactly equal scale, probe and radius, and has a center within 0.01 units. Its normal
		// and right must each have a dot product of at least 0.99995 with the new ones, which for
		// unit vectors means about 0.57 degrees apart.
		return Time.unscaledTime - e.Time <= MaxAge && e.Scale == scale && e.Probe == probe
			&& e.Radius == radius
			&& (e.Center - center).sqrMagnitude <= SameDistance * SameDistance
			&& Vector3.Dot(e.Normal, normal) >= SameDirectionDot
			&& Vector3.Dot(e.Right, right) >= SameDirectionDot;
	}

	private static bool Prefix(DigProjector __instance, Vector3 center, Vector3 normal,
		Vector3 right, float scale, float probe, ref bool __result, out bool __state)
	{
		__state = false;
		Vector3[] ring = Ring(__instance);
		bool[] valid = Valid(__instance);
		// Arrays that are missing or not exactly Rays long go to the original, because the copies
		// below always move exactly 48 elements.
		if (ring == null || valid == null || ring.Length != Rays || valid.Length != Rays)
			return true;
		if (!Cache.TryGetValue((__instance.GetInstanceID(), scale), out Entry e)
			|| !Same(e, center, normal, right, scale, probe, __instance.Radius))
			return true;
		Array.Copy(e.Ring, ring, Rays);
		Array.Copy(e.Valid, valid, Rays);
		__result = e.Result;
		// This marks the result as served from the cache, so the postfix does not store it again.
		__state = true;
		return false;
	}

	private static void Postfix(DigProjector __instance, Vector3 center, Vector3 normal,
		Vector3 right, float scale, float probe, bool __result, bool __state)
	{
		if (__state)
			return;
		Vector3[] ring = Ring(__instance);
		bool[] valid = Valid(__instance);
		if (ring == null || valid == null || ring.Length != Rays || valid.Length != Rays)
			return;
		(int, float) key = (__instance.GetInstanceID(), scale);
		if (!Cache.TryGetValue(key, out Entry e))
		{
			// Once the table holds more than MaxEntries, it is emptied all at once instead of
			// dropping single entries.
			if (Cache.Count > MaxEntries)
				Cache.Clear();
			Cache[key] = e = new Entry();
		}
		e.Center = center;
		e.Normal = normal;
		e.Right = right;
		e.Scale = scale;
		e.Probe = probe;
		e.Radius = __instance.Radius;
		// The entry is stamped with unscaled time, the same clock that Same uses for its age
		// check.
		e.Time = Time.unscaledTime;
		e.Result = __result;
		Array.Copy(ring, e.Ring, Rays);
		Array.Copy(valid, e.Valid, Rays);
	}
}
