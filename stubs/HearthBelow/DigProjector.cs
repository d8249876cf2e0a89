// Stand-in for the HearthBelow mod's dig preview (HearthBelow.Digging.DigProjector).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HearthBelow.Digging
{
    public class DigProjector : MonoBehaviour
    {
        const int Rays = 48;

        public float Radius = 2f;
        // The ground level the rays probe for.
        public float GroundY;
        // Counter of fits, for the tests.
        public int Fits;

        public Vector3[] _ring = new Vector3[Rays];
        public bool[] _valid = new bool[Rays];

        /// <summary>
        /// Lays one ray per ring entry (48) round center in the plane of right and normal x right, each probing up to
        /// probe for the ground; true when at least three quarters hit. forward is that second axis as the caller has it, and the
        /// fit works it out itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConformRing(Vector3 center, Vector3 normal, Vector3 right, Vector3 forward, float scale, float probe)
        {
            Fits++;
            Vector3 side = Vector3.Cross(normal, right);
            float radius = Radius * scale;
            int hits = 0;
            for (int i = 0; i < _ring.Length; i++)
            {
                double angle = 2.0 * Math.PI * i / _ring.Length;
                Vector3 point = center + right * (float)Math.Cos(angle) * radius + side * (float)Math.Sin(angle) * radius;
                _valid[i] = Math.Abs(point.y - GroundY) <= probe;
                _ring[i] = _valid[i] ? new Vector3(point.x, GroundY, point.z) : point;
                if (_valid[i]) hits++;
            }
            return hits * 4 >= _ring.Length * 3;
        }
    }
}
