// Stand-in for the Unity engine: UnityEngine.AnimationClip.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 30f;
    }
}
