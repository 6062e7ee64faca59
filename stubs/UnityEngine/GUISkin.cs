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
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle { name = "verticalscrollbarupbutton" };
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle { name = "verticalscrollbardownbutton" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        /// <summary>
        /// Searches only the thirteen built-in styles, ignoring case; Unity's skin also searches
        /// its custom styles.
        /// </summary>
        public GUIStyle FindStyle(string styleName)
        {
            foreach (var s in new[] { box, button, label, textField, textArea, toggle, window, verticalScrollbar, horizontalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton, scrollView })
                if (string.Equals(s.name, styleName, System.StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
        /// <summary>
        /// Falls back to an empty style without the warning Unity logs for an unknown name.
        /// </summary>
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
        public GUISettings settings { get; } = new GUISettings();
    }
}
