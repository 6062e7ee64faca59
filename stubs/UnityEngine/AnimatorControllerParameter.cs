// Stand-in for the Unity engine: UnityEngine.AnimatorControllerParameter, a parameter an Animator holds.
namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }
}
