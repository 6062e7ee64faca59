// Stand-in for the Unity engine: UnityEngine.CursorLockMode.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }
}
