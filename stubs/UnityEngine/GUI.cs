// Stand-in for the Unity engine: UnityEngine.GUI (IMGUI). Each frame runs OnGUI passes (Layout, KeyDown/KeyUp per key with the held modifiers, the host's next mouse event of a drag, MouseUp when the host clicked, Repaint); the Repaint pass is recorded as lines of text, a button whose label the host clicked returns true once (a label-less one over a named icon answers to the icon's name), the host's typed text lands in the focused (else the first) text field.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        internal static List<string> lastFrame = new List<string>();
        static List<string> frame = new List<string>();
        internal static readonly List<string> pendingClicks = new List<string>();
        static readonly List<string> clicks = new List<string>();
        internal static List<string> unanswered = new List<string>();
        internal static string typed;
        static int fieldIndex, typedTarget = -1;
        static string nextControlName, focused = "";
        static readonly List<string> row = new List<string>();
        static int rowDepth;

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        /// <summary>
        /// Nothing here ever fills tooltip: it is cleared to empty on each pass, while Unity sets
        /// it to the tooltip of the control under the mouse.
        /// </summary>
        public static string tooltip { get; set; } = "";
        static GUISkin defaultSkin;
        static GUISkin currentSkin;
        public static GUISkin skin { get => currentSkin ?? (currentSkin = defaultSkin ?? (defaultSkin = new GUISkin())); set => currentSkin = value; }

        internal static readonly List<(EventType type, Vector2 at)> mouse = new List<(EventType, Vector2)>();
        internal static void RunFrame(List<MonoBehaviour> behaviours, IEnumerable<KeyCode> keys, IEnumerable<KeyCode> released)
        {
            var passes = new List<Event> { new Event { type = EventType.Layout } };
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl), shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift), alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            foreach (var k in keys) passes.Add(new Event { type = EventType.KeyDown, keyCode = k, control = control, shift = shift, alt = alt });
            foreach (var k in released) passes.Add(new Event { type = EventType.KeyUp, keyCode = k, control = control, shift = shift, alt = alt });
            if (mouse.Count > 0) { passes.Add(new Event { type = mouse[0].type, button = 0, mousePosition = mouse[0].at }); Input.mousePosition = new Vector3(mouse[0].at.x, Screen.height - mouse[0].at.y, 0f); mouse.RemoveAt(0); }
            clicks.Clear(); clicks.AddRange(pendingClicks); pendingClicks.Clear();
            if (clicks.Count > 0) passes.Add(new Event { type = EventType.MouseUp });
            passes.Add(new Event { type = EventType.Repaint });
            foreach (var e in passes)
            {
                Event.current = e;
                if (e.type == EventType.Repaint) frame = new List<string>();
                fieldIndex = 0; tooltip = ""; icons.Clear();
                foreach (var b in behaviours)
                {
                    if (!b) continue;
                    enabled = true; changed = false; color = backgroundColor = contentColor = Color.white; matrix = Matrix4x4.identity; depth = 0; currentSkin = null;
                    rowDepth = 0; row.Clear();
                    StubHost.Send(b, "OnGUI");
                    FlushRow();
                }
                if (e.type == EventType.Layout && typed != null && typedTarget < 0) typedTarget = fieldIndex > 0 ? 0 : -1;
            }
            lastFrame = frame;
            unanswered = new List<string>(clicks);
            clicks.Clear();
            typedTarget = -1;
            Event.current = new Event { type = EventType.Layout };
        }

        // A screen point in the space of the current GUI.matrix (its 2D affine part inverted), as Event.mousePosition reads it.
        internal static Vector2 ToLogical(Vector2 p)
        {
            float a = matrix[0, 0], b = matrix[0, 1], c = matrix[1, 0], d = matrix[1, 1], det = a * d - b * c;
            if (Mathf.Abs(det) < 1e-9f) return p;
            float x = p.x - matrix[0, 3], y = p.y - matrix[1, 3];
            return new Vector2((d * x - b * y) / det, (a * y - c * x) / det);
        }

        static bool Recording => Event.current != null && Event.current.type == EventType.Repaint;
        internal static void Draw(string line)
        {
            if (!Recording || string.IsNullOrEmpty(line)) return;
            if (rowDepth > 0) row.Add(line); else frame.Add(line);
        }
        internal static void BeginRow() { if (rowDepth++ == 0) row.Clear(); }
        internal static void EndRow() { if (rowDepth > 0 && --rowDepth == 0) FlushRow(); }
        static void FlushRow() { if (row.Count > 0 && Recording) frame.Add(string.Join("  ", row)); row.Clear(); rowDepth = 0; }

        internal static bool Clicked(string label)
        {
            if (!enabled || label == null || Event.current == null || Event.current.type != EventType.MouseUp) return false;
            int i = clicks.FindIndex(c => c == label || c == label.Trim());
            if (i < 0) return false;
            clicks.RemoveAt(i);
            changed = true;
            return true;
        }
        internal static string Field(string text, int maxLength)
        {
            string name = nextControlName; nextControlName = null;
            int index = fieldIndex++;
            bool mine = typed != null && ((name != null && name == focused) || (typedTarget >= 0 && index == typedTarget));
            if (mine && enabled)
            {
                text = typed; typed = null; typedTarget = -1; changed = true;
                if (name != null) focused = name;
            }
            text = text ?? "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            Draw("[" + text + "_]");
            return text;
        }
        internal static bool ToggleAt(bool value, string text)
        {
            if (Clicked(text)) value = !value;
            Draw((value ? "[x] " : "[ ] ") + text);
            return value;
        }
        internal static string Text(GUIContent c) => c?.text ?? "";

        /// <summary>
        /// Positions and styles are ignored throughout: controls only add their text to the
        /// recorded frame, while Unity lays them out and draws them with the given style.
        /// </summary>
        public static void Label(Rect position, string text) => Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
        public static void Label(Rect position, GUIContent content) => Draw(Text(content));
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Draw(Text(content));
        /// <summary>
        /// Draws nothing, where Unity renders the image in the rect.
        /// </summary>
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => Draw(text);
        public static void Box(Rect position, string text, GUIStyle style) => Draw(text);
        public static void Box(Rect position, GUIContent content) => Draw(Text(content));
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw(Text(content));
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var text = Text(content);
            // A button with no label over an icon answers to the icon's name (the item drawn there).
            if (text == "") text = icons.FindLast(i => position.Contains(i.at.center)).name ?? "";
            Draw("[" + text + "]");
            return Clicked(text);
        }
        public static bool Toggle(Rect position, bool value, string text) => ToggleAt(value, text);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => ToggleAt(value, text);
        public static string TextField(Rect position, string text) => Field(text, -1);
        public static string TextField(Rect position, string text, int maxLength) => Field(text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field(text, maxLength);
        /// <summary>
        /// The DrawTexture overloads draw nothing, where Unity renders the texture; only the
        /// three-argument DrawTextureWithTexCoords notes an icon, and the alpha-blend overload does
        /// not.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        static readonly List<(Rect at, string name)> icons = new List<(Rect, string)>();
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { if (image != null && image.name != "") icons.Add((position, image.name)); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        /// <summary>
        /// Groups neither clip nor shift coordinates here, unlike Unity's BeginGroup, which makes
        /// later rects relative to the group.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void EndGroup() { }
        /// <summary>
        /// Returns the given scroll position unchanged, so nothing ever scrolls; Unity returns the
        /// position after the user drags or wheels the view.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }
        public static void SetNextControlName(string name) => nextControlName = name;
        /// <summary>
        /// Only stores the name that GetNameOfFocusedControl returns and Field matches against; no
        /// keyboard focus moves, as it does in Unity.
        /// </summary>
        public static void FocusControl(string name) => focused = name ?? "";
        public static string GetNameOfFocusedControl() => focused;
    }
}
