// Stand-in for the Unity engine: UnityEngine.AnimationClip, a clip's length, events and root motion as the host sets them.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 30f;
        public bool isLooping { get; set; }
        public bool hasRootCurves { get; set; }
        public Vector3 averageSpeed { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }
}
