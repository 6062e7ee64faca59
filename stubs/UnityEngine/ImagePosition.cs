// Stand-in for the Unity engine: UnityEngine.ImagePosition.
namespace UnityEngine
{
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
}
