// Stand-in for the Unity engine: UnityEngine.Collider; its shape's box in world space is what Physics queries find.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                var local = LocalBox; var mn = local.min; var mx = local.max;
                var world = new Bounds(transform.TransformPoint(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                return world;
            }
        }
        /// <summary>
        /// ClosestPoint and Raycast use the world box, not the exact shape as Unity's do.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Physics.RayBox(bounds, ray.origin, ray.direction, 0f, out var t, out var n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { collider = this, distance = t, point = ray.GetPoint(t), normal = n };
            return true;
        }
    }
}
