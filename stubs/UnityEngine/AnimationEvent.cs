// Stand-in for the Unity engine: UnityEngine.AnimationEvent, a named call at a time in a clip.
namespace UnityEngine
{
    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public float time { get; set; }
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
    }
}
