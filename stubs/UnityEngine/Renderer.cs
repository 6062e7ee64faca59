// Stand-in for the Unity engine: UnityEngine.Renderer; a box of localBounds around the transform, nothing is drawn.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, transform.lossyScale));
    }
}
