// Stand-in for the Unity engine: UnityEngine.ScaleMode.
namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}
