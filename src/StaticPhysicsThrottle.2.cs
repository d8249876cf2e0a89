using System;
using HarmonyLib;

namespace ValPerfPatcher;

/// <summary>
/// Spreads out StaticPhysics' support checks: after a check made while the object was not falling, the next one is
/// put off by about IntervalSeconds, with some jitter so objects do not all check at once.
/// </summary>
internal static class StaticPhysicsThrottle
{
    private static AccessTools.FieldRef<StaticPhysics, float> _updateTime;
    private static AccessTools.FieldRef<StaticPhysics, bool> _falling;

    internal static float IntervalSeconds = 2f;
    private static readonly Random Jitter = new();

    public static string Apply(Harmony harmony)
    {
        var update = AccessTools.Method(typeof(StaticPhysics), "SUpdate", new[] { typeof(float), typeof(Vector2s) });
        if (update == null)
            return "StaticPhysics.SUpdate has changed since this fix was written";
        if (AccessTools.Field(typeof(StaticPhysics), "m_updateTime")?.FieldType != typeof(float) ||
            AccessTools.Field(typeof(StaticPhysics), "m_falling")?.FieldType != typeof(bool))
            return "StaticPhysics' fields have changed since this fix was written";
        _updateTime = AccessTools.FieldRefAccess<StaticPhysics, float>("m_updateTime");
        _falling = AccessTools.FieldRefAccess<StaticPhysics, bool>("m_falling");
        harmony.Patch(update,
            prefix: new HarmonyMethod(typeof(StaticPhysicsThrottle), nameof(Prefix)) { priority = Priority.First },
            postfix: new HarmonyMethod(typeof(StaticPhysicsThrottle), nameof(Postfix)));
        return null;
    }

    // Notes whether this call is due to run a check.
    private static void Prefix(StaticPhysics __instance, float time, out bool __state)
    {
        // Decided before SUpdate runs, since SUpdate itself moves m_updateTime and may start a
        // fall.
        __state = !_falling.Invoke(__instance) && time > _updateTime.Invoke(__instance);
    }

    private static void Postfix(StaticPhysics __instance, float time, bool __state)
    {
        // A check that started a fall leaves the timer alone, so falling keeps its normal timing;
        // zero or a negative interval turns the throttle off.
        if (!__state || _falling.Invoke(__instance) || IntervalSeconds <= 0f)
            return;
        // The factor runs from 0.75 to 1.25, so with 2 seconds the next check comes between 1.5
        // and 2.5 seconds later. System.Random is not thread-safe, so this relies on SUpdate being
        // called from one thread.
        _updateTime.Invoke(__instance) = time + IntervalSeconds * (0.75f + 0.5f * (float)Jitter.NextDouble());
    }
}
