// Stand-in for the Unity engine: UnityEngine.GUIStyleState, a style's background and text colour in one state.
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor, scaledBackgrounds = scaledBackgrounds };
    }
}
