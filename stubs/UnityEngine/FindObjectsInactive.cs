// Stand-in for the Unity engine: UnityEngine.FindObjectsInactive.
namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
}
