// Stand-in for the Unity engine: UnityEngine.AnimatorStateInfo, the state an Animator layer is in.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int nameHash, int tagHash, float length, float normalizedTime, float speed)
        { shortNameHash = fullPathHash = nameHash; this.tagHash = tagHash; this.length = length; this.normalizedTime = normalizedTime; this.speed = speed; }
        public int shortNameHash { get; }
        public int fullPathHash { get; }
        public int tagHash { get; }
        public float length { get; }
        public float normalizedTime { get; }
        public float speed { get; }
        /// <summary>
        /// Fixed at 1 in this stub; Unity gives the state's speed multiplier.
        /// </summary>
        public float speedMultiplier => 1f;
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
        public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash;
    }
}
