/*
 * Apply checks UpdateSnow(WearNTear), HaveRoof's bool return and the float roof offset field. It
 * then counts the HaveRoof calls in the unpatched IL and requires exactly one before the
 * transpiler goes in. HasRoof takes the same WearNTear that HaveRoof was called on, straight from
 * the stack, so no other instruction changes. Answers live in a ConditionalWeakTable, so a cached
 * entry does not keep its piece alive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

// Seasonality's winter snow on pieces (SnowBuildUp.UpdateSnow) calls WearNTear.HaveRoof. That call is
// replaced by an upward sphere cast, up to 100 m, that skips the piece's own colliders and "leaky"
// tagged ones. The answer is kept per piece and only rechecked every few seconds, with some jitter.
internal static class SeasonalitySnowRoofFix
{
    /// <summary>
    /// A new Cover has NextCheck 0, so a piece's first call always casts.
    /// </summary>
    private static readonly ConditionalWeakTable<WearNTear, Cover> Covers = new();
    /// <summary>
    /// The cast reports at most 128 hits; any beyond that are dropped.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[128];
    private const float RecheckSeconds = 4f;

    private static MethodInfo _haveRoof;
    private static AccessTools.FieldRef<WearNTear, float> _offset;
    private static int _mask;

    public static string Apply(Harmony harmony)
    {
        Type snow = Plugin.ModType("RustyMods.Seasonality", "Seasonality.SnowBuildUp", true);
        MethodInfo updateSnow = snow == null ? null : AccessTools.DeclaredMethod(snow, "UpdateSnow", new[] { typeof(WearNTear) });
        _haveRoof = AccessTools.DeclaredMethod(typeof(WearNTear), "HaveRoof", Type.EmptyTypes);
        FieldInfo offsetField = AccessTools.DeclaredField(typeof(WearNTear), "m_roofCheckOffset");
        if (updateSnow == null || _haveRoof == null || _haveRoof.ReturnType != typeof(bool) ||
            offsetField == null || offsetField.FieldType != typeof(float))
            return "Seasonality's winter snow has changed since this fix was written";

        int hits = 0;
        try
        {
            foreach (CodeInstruction ins in PatchProcessor.GetOriginalInstructions(updateSnow))
                if (ins.Calls(_haveRoof)) hits++;
        }
        catch (Exception e) { return "could not read Seasonality's winter snow (" + e.Message + ")"; }
        if (hits != 1)
            return "Seasonality's winter snow now checks for a roof " + hits + " times instead of once";

        _offset = AccessTools.FieldRefAccess<WearNTear, float>(offsetField);
        // Only these layers can count as a roof.
        _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        harmony.Patch(updateSnow, transpiler: new HarmonyMethod(typeof(SeasonalitySnowRoofFix), nameof(Transpiler)));
        return null;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo hasRoof = AccessTools.Method(typeof(SeasonalitySnowRoofFix), nameof(HasRoof));
        foreach (CodeInstruction ins in instructions)
        {
            if (ins.Calls(_haveRoof))
                yield return new CodeInstruction(OpCodes.Call, hasRoof).MoveLabelsFrom(ins).MoveBlocksFrom(ins);
            else
                yield return ins;
        }
    }

    private static bool HasRoof(WearNTear wnt)
    {
        Cover cover = Covers.GetOrCreateValue(wnt);
        if (Time.time < cover.NextCheck) return cover.Roof;
        // The jitter spreads rechecks: a roll of 0.95 gives 3.8 seconds, so pieces first checked
        // in the same frame drift apart.
        cover.NextCheck = Time.time + RecheckSeconds * UnityEngine.Random.Range(0.9f, 1.1f);

        Transform t = wnt.transform;
        int n = Physics.SphereCastNonAlloc(t.position + new Vector3(0f, _offset(wnt), 0f), 0.1f, Vector3.up,
            Hits, 100f, _mask);
        bool roof = false;
        // The loop stops at the first hit that counts, whatever its distance.
        for (int i = 0; i < n && !roof; i++)
        {
            ref RaycastHit hit = ref Hits[i];
            // A distance of 0 marks a collider that already overlapped the sphere at its start, so
            // it is not treated as a roof.
            if (hit.distance <= 0f || hit.collider == null) continue;
            if (Utils.IsAncestor(hit.collider.transform, t)) continue;
            if (hit.collider.gameObject.CompareTag("leaky")) continue;
            roof = true;
        }
        cover.Roof = roof;
        return roof;
    }

    private sealed class Cover
    {
        public float NextCheck;
        public bool Roof;
    }
}
