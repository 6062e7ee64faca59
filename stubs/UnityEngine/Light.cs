// Stand-in for the Unity engine: UnityEngine.Light.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
    }
}
