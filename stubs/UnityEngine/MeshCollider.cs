// Stand-in for the Unity engine: UnityEngine.MeshCollider; its box is the mesh's bounds.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}
