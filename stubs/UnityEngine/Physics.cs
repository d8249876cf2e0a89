// Stand-in for Unity's physics queries (Physics, RaycastHit, QueryTriggerInteraction): rays and spheres against the
// world bounds of every enabled collider on an active object, and the pairs of colliders that ignore each other.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool queriesHitTriggers { get; set; } = true;

        static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        /// <summary>The nearest hit; as in Unity, a collider the ray starts inside is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (!Enter(c.bounds, origin, dir, out float near, out _) || near < 0f || near > maxDistance) continue;
                if (found && near >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { collider = c, distance = near, point = origin + dir * near };
                found = true;
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Every hit, unsorted, up to the buffer's length; as in Unity, a collider the sphere overlaps at the start
        /// is reported at distance 0.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return 0;
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                Bounds b = c.bounds;
                // The box is grown by the radius along every axis, so near its corners a hit comes
                // sooner than with Unity's rounded sweep.
                var grown = new Bounds(b.center, b.size + Vector3.one * (2f * radius));
                if (!Enter(grown, origin, dir, out float near, out float far) || far < 0f || near > maxDistance) continue;
                results[count++] = near <= 0f
                    ? new RaycastHit { collider = c, distance = 0f, point = Vector3.zero }
                    : new RaycastHit { collider = c, distance = near, point = origin + dir * near };
            }
            return count;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) Ignored.Add(Pair(collider1, collider2));
            else Ignored.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            Ignored.Contains(Pair(collider1, collider2));

        internal static void Forget(Collider collider) =>
            Ignored.RemoveWhere(p => ReferenceEquals(p.Item1, collider) || ReferenceEquals(p.Item2, collider));

        static (Collider, Collider) Pair(Collider a, Collider b) =>
            a.GetHashCode() <= b.GetHashCode() ? (a, b) : (b, a);

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            bool triggers = query == QueryTriggerInteraction.Collide
                || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    yield return c;
        }

        // Where the ray enters and leaves the box, as distances along it (negative: behind the origin).
        static bool Enter(Bounds b, Vector3 origin, Vector3 dir, out float near, out float far)
        {
            near = float.NegativeInfinity;
            far = float.PositiveInfinity;
            Vector3 min = b.min, max = b.max;
            return Slab(origin.x, dir.x, min.x, max.x, ref near, ref far)
                && Slab(origin.y, dir.y, min.y, max.y, ref near, ref far)
                && Slab(origin.z, dir.z, min.z, max.z, ref near, ref far);
        }

        static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(d) < 1e-9f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            near = Math.Max(near, t1);
            far = Math.Min(far, t2);
            return near <= far;
        }
    }
}
