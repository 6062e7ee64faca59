// Stand-in for the Unity engine: UnityEngine.RuntimeAnimatorController, the clips an Animator plays.
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
}
