// Stand-in for the Unity engine: UnityEngine.Collider; an axis-aligned box around the transform that Physics queries find.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, Abs(transform.lossyScale)));
        static Vector3 Abs(Vector3 v) => new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
    }
}
