// Stand-in for the Unity engine: UnityEngine.Rigidbody; holds velocity and forces, no physics is simulated.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool IsSleeping() => linearVelocity.sqrMagnitude < 1e-4f && angularVelocity.sqrMagnitude < 1e-4f;
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = mass <= 0f ? 1f : mass;
            // Velocity changes at once here; Unity applies an added force during the next physics
            // step.
            linearVelocity += mode switch { ForceMode.Force => force * dt / m, ForceMode.Acceleration => force * dt, ForceMode.Impulse => force / m, _ => force };
        }
    }
}
