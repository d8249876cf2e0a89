// Stand-in for Unity's colliders (Collider, BoxCollider, CapsuleCollider, MeshCollider): world bounds from the
// transform's position, without rotation or scale.
namespace UnityEngine
{
    public class Collider : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                // Unity forgets a collider's ignored pairs when it is disabled.
                if (!value) Physics.Forget(this);
            }
        }

        public bool isTrigger { get; set; }

        /// <summary>
        /// Unlike Unity, which gives an empty box for a disabled collider or inactive object, this
        /// stub reports the box whether or not the collider is enabled.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                return new Bounds(transform.position + local.center, local.size);
            }
        }

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // Upright, along y.
        internal override Bounds LocalBounds =>
            new Bounds(center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}
