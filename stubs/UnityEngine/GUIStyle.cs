// Stand-in for the Unity engine: UnityEngine.GUIStyle; holds the look, CalcSize/CalcHeight estimate text size from the font size (nothing is rendered).
using System;

namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; contentOffset = other.contentOffset;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
        }
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        float Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13f;
        public float lineHeight => Mathf.Round(Size * 1.2f);

        /// <summary>
        /// Unity measures real glyphs; here each character counts 0.55 of the font size (13 when
        /// none is set) and a line round(1.2 × size), so "Hello" gives ceil(5 × 13 × 0.55 = 35.75)
        /// = 36 wide and 16 high, plus padding.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            float w = 0f;
            foreach (var l in lines) w = Math.Max(w, l.Length * Size * 0.55f);
            float width = fixedWidth > 0 ? fixedWidth : Mathf.Ceil(w) + padding.horizontal;
            float height = fixedHeight > 0 ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(width, height);
        }
        /// <summary>
        /// Also an estimate: with wordWrap each line needs ceil(estimated width / inner width)
        /// rows, at least one, without Unity's breaking at words.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (var l in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length * Size * 0.55f / inner)) : 1;
            return lines * lineHeight + padding.vertical;
        }
        public override string ToString() => name;
    }
}
