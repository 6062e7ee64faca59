// Stand-in for the Unity engine: UnityEngine.Renderer; a box of the given size around the transform, nothing is drawn.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(size, transform.lossyScale));
    }
}
