// Stand-in for the Unity engine: UnityEngine.RuntimeAnimatorController, the clips an Animator plays; StateTags (stand-in only, set by the host) gives a state's tag.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public Dictionary<string, string> StateTags { get; } = new Dictionary<string, string>();
    }
}
