// Stand-in for the Unity engine: UnityEngine.Mesh, only its bounds.
namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
