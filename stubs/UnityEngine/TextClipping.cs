// Stand-in for the Unity engine: UnityEngine.TextClipping.
namespace UnityEngine
{
    public enum TextClipping { Overflow, Clip }
}
