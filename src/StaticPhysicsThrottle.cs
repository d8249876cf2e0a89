using System;
using HarmonyLib;

namespace ValPerfPatcher
{
    /// <summary>
    /// Re-checking whether a piece is still anchored costs time, and the game re-checks the
    /// same buildings every second. Each piece's next check is pushed further back, and the
    /// waits differ slightly from piece to piece so they do not line up.
    /// </summary>
    internal static class StaticPhysicsThrottle
    {
        // 0 or less turns the throttle off.
        internal static float IntervalSeconds = 2f;

        /// <summary>
        /// One shared generator, seeded once, for every piece's wait.
        /// </summary>
        private static readonly Random Jitter = new Random();

        private static AccessTools.FieldRef<StaticPhysics, float> _updateTime;
        private static AccessTools.FieldRef<StaticPhysics, bool> _falling;

        /// <summary>
        /// Null on success, else why it could not be applied.
        /// </summary>
        public static string Apply(Harmony harmony)
        {
            var update = AccessTools.Method(typeof(StaticPhysics), "SUpdate",
                new[] { typeof(float), typeof(Vector2s) });
            if (update == null)
                return "StaticPhysics.SUpdate has changed since this fix was written";
            // FieldRefAccess is typed, so both fields must exist with exactly these types.
            if (AccessTools.Field(typeof(StaticPhysics), "m_updateTime")?.FieldType != typeof(float) ||
                AccessTools.Field(typeof(StaticPhysics), "m_falling")?.FieldType != typeof(bool))
            {
                return "StaticPhysics' fields have changed since this fix was written";
            }

            _updateTime = AccessTools.FieldRefAccess<StaticPhysics, float>("m_updateTime");
            _falling = AccessTools.FieldRefAccess<StaticPhysics, bool>("m_falling");
            harmony.Patch(update,
                prefix: new HarmonyMethod(typeof(StaticPhysicsThrottle), nameof(Prefix))
                    { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(StaticPhysicsThrottle), nameof(Postfix)));
            return null;
        }

        // Whether this call would really check whether the piece is anchored.
        private static void Prefix(StaticPhysics __instance, float time, out bool __state)
        {
            // True only when the game's own wait has passed and the piece is not falling, that is,
            // when this call runs the anchor check.
            __state = !_falling(__instance) && time > _updateTime(__instance);
        }

        private static void Postfix(StaticPhysics __instance, float time, bool __state)
        {
            // A check that found the piece fell is left alone.
            if (!__state || _falling(__instance) || IntervalSeconds <= 0f)
                return;
            // The wait is 0.75 to 1.25 times the interval: with 2 seconds, the next check is 1.5
            // to 2.5 seconds after time.
            _updateTime(__instance) =
                time + IntervalSeconds * (0.75f + 0.5f * (float)Jitter.NextDouble());
        }
    }
}
