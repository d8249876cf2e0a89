// Stand-in for Unity's Rigidbody: a physics body whose place and turn are those of its transform.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // Unity 6's name for the body's velocity.
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        // Unity's default (Physics.defaultMaxDepenetrationVelocity).
        public float maxDepenetrationVelocity { get; set; } = 10f;
    }
}
