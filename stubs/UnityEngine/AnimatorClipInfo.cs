// Stand-in for the Unity engine: UnityEngine.AnimatorClipInfo, a clip playing on a layer and its weight.
namespace UnityEngine
{
    public struct AnimatorClipInfo
    {
        internal AnimatorClipInfo(AnimationClip clip, float weight) { this.clip = clip; this.weight = weight; }
        public AnimationClip clip { get; }
        public float weight { get; }
    }
}
