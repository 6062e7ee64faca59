// Stand-in for the Unity engine: UnityEngine.GUISettings, a skin's text cursor and selection settings.
namespace UnityEngine
{
    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 0.5f);
        public float cursorFlashSpeed { get; set; } = -1f;
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
    }
}
