// Stand-in for the Unity engine: UnityEngine.GUISkin, the styles IMGUI controls use by default.
namespace UnityEngine
{
    public class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUISettings settings { get; } = new GUISettings();
    }
}
