// Stand-in for the Unity engine: UnityEngine.RuntimeAnimatorController, the clips an Animator plays; StateTags and Parameters (stand-in only, set by the host) give a state's tag and the controller's parameters.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public Dictionary<string, string> StateTags { get; } = new Dictionary<string, string>();
        public List<AnimatorControllerParameter> Parameters { get; } = new List<AnimatorControllerParameter>();
    }
}
