/*
 * Apply finds both Awake methods, FreezeWater and the zone's surface collider field, then relies
 * on FrozenSurfaces.Ensure before patching anything. The lists are shared: PieceAwake records each
 * awake piece's solid colliders in IcePieces and pairs them with FrozenSurfaces.All. Surfaces that
 * arrive later come through SurfaceReady, either from the FreezeWater postfix or from the
 * FrozenSurfaces.Added event, and are paired with every recorded piece. Destroyed colliders
 * compare equal to null and are pruned before each pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Seasonality's ice pieces (SeasonalIce, SeasonalIceMineRock):
// - Their non-kinematic rigidbodies get a gentle maxDepenetrationVelocity, so an overlap can't fling them.
// - Their solid colliders ignore the frozen-water surface colliders: the ones already known when the
//   piece wakes, and each one FrozenZones.FreezeWater builds afterwards.
internal static class SeasonalityIceStillFix
{
    /// <summary>
    /// Depenetration speed in metres per second.
    /// </summary>
    private const float GentlePush = 1f;

    /// <summary>
    /// Solid colliders of ice pieces whose non-kinematic bodies were softened, kept so later
    /// surfaces can be paired with them.
    /// </summary>
    private static readonly List<Collider> IcePieces = new();
    private static AccessTools.FieldRef<object, MeshCollider> _surfaceCollider;

    public static string Apply(Harmony harmony)
    {
        Type ice = Plugin.ModType("RustyMods.Seasonality", "Seasonality.SeasonalIce", true);
        Type rock = Plugin.ModType("RustyMods.Seasonality", "Seasonality.SeasonalIceMineRock", true);
        Type zones = Plugin.ModType("RustyMods.Seasonality", "Seasonality.FrozenZones", true);
        var awakeIce = ice == null ? null : AccessTools.DeclaredMethod(ice, "Awake", Type.EmptyTypes);
        var awakeRock = rock == null ? null : AccessTools.DeclaredMethod(rock, "Awake", Type.EmptyTypes);
        var setup = zones == null ? null : AccessTools.DeclaredMethod(zones, "FreezeWater", Type.EmptyTypes);
        FieldInfo surfaceField = Plugin.FieldOrNull(zones, "m_surfaceCollider");
        if (awakeIce == null || awakeRock == null || setup == null || surfaceField == null ||
            surfaceField.IsStatic || surfaceField.FieldType != typeof(MeshCollider))
            return "Seasonality's ice has changed since this fix was written";

        string other = FrozenSurfaces.Ensure(harmony);
        // If the shared surface tracking cannot be set up, its message is returned and nothing of
        // this fix is patched.
        if (other != null) return other;
        _surfaceCollider = AccessTools.FieldRefAccess<object, MeshCollider>(surfaceField);

        var piece = new HarmonyMethod(typeof(SeasonalityIceStillFix), nameof(PieceAwake));
        harmony.Patch(awakeIce, postfix: piece);
        harmony.Patch(awakeRock, postfix: piece);
        harmony.Patch(setup, postfix: new HarmonyMethod(typeof(SeasonalityIceStillFix), nameof(Refrozen)));
        FrozenSurfaces.Added += SurfaceReady;
        return null;
    }

    private static void PieceAwake(Component __instance)
    {
        ZNetView nview = __instance.GetComponent<ZNetView>();
        // Pieces without a network view or ZDO are neither softened nor recorded.
        if (nview == null || nview.GetZDO() == null) return;
        bool any = false;
        foreach (Rigidbody rb in __instance.GetComponentsInChildren<Rigidbody>())
        {
            // Kinematic bodies are not moved by the physics solver, so they are left as they are.
            if (rb.isKinematic) continue;
            rb.maxDepenetrationVelocity = GentlePush;
            any = true;
        }
        // A piece with only kinematic bodies is not recorded and keeps colliding with frozen
        // surfaces.
        if (!any) return;

        IcePieces.RemoveAll(c => c == null);
        foreach (Collider c in __instance.GetComponentsInChildren<Collider>())
        {
            if (c.isTrigger) continue;
            IcePieces.Add(c);
            foreach (Collider surface in FrozenSurfaces.All) Ignore(c, surface);
        }
    }

    // Re-run each time FreezeWater builds the surface, with that zone's surface collider.
    private static void Refrozen(object __instance) => SurfaceReady(_surfaceCollider(__instance));

    /// <summary>
    /// A null surface is ignored; otherwise every live recorded collider is paired with it.
    /// </summary>
    private static void SurfaceReady(Collider s)
    {
        if (s == null) return;
        IcePieces.RemoveAll(c => c == null);
        foreach (Collider c in IcePieces) Ignore(c, s);
    }

    // Only live, enabled colliders on active objects.
    private static void Ignore(Collider a, Collider b)
    {
        // A pair skipped here is not retried unless that surface is reported again or the piece
        // wakes again.
        if (a != null && b != null && a.enabled && b.enabled &&
            a.gameObject.activeInHierarchy && b.gameObject.activeInHierarchy)
            Physics.IgnoreCollision(a, b);
    }
}
