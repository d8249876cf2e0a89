using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// ZSyncTransform.OwnerSync writes the owner's position, velocity and rotation whenever they
// change at all. Floating objects bob constantly, so for them the prefix holds back
// position changes smaller than PositionStep, velocity changes smaller than VelocityStep
// and rotation changes smaller than AngleStep, and sends an exact zero velocity once the
// object comes to rest.
internal static partial class FloatingSyncDeadbandFix
{
	/// <summary>
	/// Zero or negative turns the whole prefix off. Comparisons use squares, so 0.05 becomes 0.0025
	/// against sqrMagnitude.
	/// </summary>
	internal static float PositionStep = 0.05f;

	private const float VelocityStep = 0.1f;
	private const float AngleStep = 2f;

	private static readonly ConditionalWeakTable<ZSyncTransform, object> Floaters = new();
	/// <summary>
	/// ConditionalWeakTable values must be reference types, so these two shared objects stand for
	/// the two answers. The table does not keep a component alive.
	/// </summary>
	private static readonly object Yes = new(), No = new();

	private static AccessTools.FieldRef<ZSyncTransform, ZNetView> _nview;
	private static AccessTools.FieldRef<ZSyncTransform, Rigidbody> _body;
	private static AccessTools.FieldRef<ZSyncTransform, Character> _character;
	private static AccessTools.FieldRef<ZSyncTransform, Projectile> _projectile;
	private static AccessTools.FieldRef<ZSyncTransform, bool> _wasOwner;
	private static AccessTools.FieldRef<ZSyncTransform, Vector3> _positionCached;
	private static AccessTools.FieldRef<ZSyncTransform, Vector3> _velocityCached;

	private static int _skipped, _sent;
	private static bool _reported;
	private static float _nextReport;
	private static ManualLogSource _log;

	public static string Apply(Harmony harmony, ManualLogSource log)
	{
		_log = log;
		// Select the parameterless overload explicitly.
		MethodInfo target = AccessTools.DeclaredMethod(typeof(ZSyncTransform),
			"OwnerSync", Array.Empty<Type>());
		if (target == null)
			return "ZSyncTransform.OwnerSync has changed since this fix was written";

		try
		{
			_nview = AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>("m_nview");
			_body = AccessTools.FieldRefAccess<ZSyncTransform, Rigidbody>("m_body");
			_character = AccessTools.FieldRefAccess<ZSyncTransform, Character>("m_character");
			_projectile = AccessTools.FieldRefAccess<ZSyncTransform, Projectile>("m_projectile");
			_wasOwner = AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_wasOwner");
			_positionCached = AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_positionCached");
			_velocityCached = AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_velocityCached");
		}
		catch (Exception) { return "ZSyncTransform's fields have changed since this fix was written"; }

		// The prefix relies on the original comparing the cached position and velocity,
		// reading hasChanged and writing the rotation; check that it still does.
		List<CodeInstruction> instructions = PatchProcessor.GetOriginalInstructions(target);
		FieldInfo posField = AccessTools.Field(typeof(ZSyncTransform), "m_positionCached");
		FieldInfo velField = AccessTools.Field(typeof(ZSyncTransform), "m_velocityCached");
		MethodInfo hasChanged = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.hasChanged));
		MethodInfo setRotation = AccessTools.Method(typeof(ZDO), nameof(ZDO.SetRotation), new[] { typeof(Quaternion) });
		if (!instructions.Any(c => c.LoadsField(posField))
			|| !instructions.Any(c => c.LoadsField(velField))
			|| !instructions.Any(c => c.Calls(hasChanged))
			|| !instructions.Any(c => c.Calls(setRotation)))
			return "ZSyncTransform.OwnerSync no longer looks as it did when this fix was written";

		harmony.Patch(target, prefix: new HarmonyMethod(
			typeof(FloatingSyncDeadbandFix), nameof(Prefix)));
		return null;
	}

	private static void Prefix(ZSyncTransform __instance)
	{
		if (PositionStep <= 0 || !IsFloater(__instance))
			return;

		ZDO zdo = _nview(__instance).GetZDO();
		// The prefix acts only while this client owns the ZDO and m_wasOwner is already set.
		// Otherwise the original runs untouched.
		if (zdo == null || !_wasOwner(__instance) || !zdo.IsOwner())
			return;

		Rigidbody body = _body(__instance);
		if (body == null)
			return;

		Vector3 position = body.position;
		// The position is compared with the one last written to the ZDO, not with the cached one,
		// so small moves add up. Five 0.01 steps reach 0.05, and the original then writes the
		// position.
		if ((position - zdo.GetPosition()).sqrMagnitude < PositionStep * PositionStep)
		{
			// Match the cached position so the original sees no change and skips the update.
			_positionCached(__instance) = position;
			// Counting stops once the single report has been logged.
			if (!_reported) _skipped++;
		}
		else if (!_reported)
			_sent++;

		// Treat a near-zero velocity as rest. Small changes are held back, but the step to
		// rest is always written so peers do not keep a stale velocity.
		Vector3 velocity = body.linearVelocity;
		// Speeds under 0.1 count as rest and are encoded as exact zero.
		Vector3 encoded = velocity.sqrMagnitude < VelocityStep * VelocityStep ? Vector3.zero : velocity;
		Vector3 peer = zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero);
		// If the encoded velocity is within the step of the peer's value, the cache is matched so
		// the original skips the write. Going to rest is written here directly. For example, the
		// peer holds 0.15 and the body moves at 0.05: the encoded value is 0 and the difference is
		// 0.15, so zero is written.
		if ((encoded - peer).sqrMagnitude < VelocityStep * VelocityStep)
			_velocityCached(__instance) = velocity;
		else if (encoded == Vector3.zero)
		{
			zdo.Set(ZDOVars.s_velHash, Vector3.zero);
			_velocityCached(__instance) = velocity;
		}

		// When rotation is synced and scale is not, a rotation differing by less than
		// AngleStep degrees from the synced one is not worth a rotation update.
		if (__instance.m_syncRotation && !__instance.m_syncScale
			&& __instance.transform.hasChanged
			&& Quaternion.Angle(body.rotation, zdo.GetRotation()) < AngleStep)
			__instance.transform.hasChanged = false;

		if (_reported || Time.time < _nextReport)
			return;
		// The first call after load only opens the one-minute window. Later windows with no
		// floater activity reset the counts without logging.
		if (_nextReport > 0 && _skipped + _sent > 0)
		{
			_log.LogInfo(
				$"Floating objects: {_sent} position updates sent, {_skipped} skipped in the first minute with floating objects nearby.");
			_reported = true;
		}
		_skipped = _sent = 0;
		_nextReport = Time.time + 60;
	}

	// Floating crates, logs and dropped items. Creatures, projectiles, ships, carts and fish, and a
	// sync without a view (the prefix reads it unchecked), are left to the original.
	private static bool IsFloater(ZSyncTransform sync)
	{
		// Decided once per component, at its first sync.
		if (!Floaters.TryGetValue(sync, out object cached))
		{
			cached = _nview(sync) != null && _character(sync) == null && _projectile(sync) == null
				&& sync.GetComponent<Floating>() != null && sync.GetComponent<Ship>() == null
				&& sync.GetComponent<Vagon>() == null && sync.GetComponent<Fish>() == null ? Yes : No;
			Floaters.Add(sync, cached);
		}
		return cached == Yes;
	}
}
