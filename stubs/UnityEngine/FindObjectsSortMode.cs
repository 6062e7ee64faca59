// Stand-in for the Unity engine: UnityEngine.FindObjectsSortMode.
namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
}
