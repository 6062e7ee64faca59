// Stand-in for the Unity engine: UnityEngine.GUILayout (IMGUI, laid out); records into GUI's frame, a horizontal group prints as one line.
namespace UnityEngine
{
    public static class GUILayout
    {
        /// <summary>
        /// All layout options and styles are ignored; controls are recorded as text in call order
        /// instead of being sized and placed as Unity's layout does.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Draw(GUI.Text(content));
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(GUI.Text(content));
        /// <summary>
        /// Texture labels draw nothing, unlike Unity.
        /// </summary>
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Draw(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(default, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, text, style);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Button(default, content);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, content, style);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.ToggleAt(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.ToggleAt(value, text);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => GUI.ToggleAt(value, GUI.Text(content));
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.ToggleAt(value, GUI.Text(content));
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text, -1);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Field(text, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text, -1);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.Field(text, maxLength);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginRow();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
        /// <summary>
        /// Vertical groups, areas and spaces do nothing here, so only BeginHorizontal changes what
        /// is recorded; Unity uses them to arrange and space controls.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        /// <summary>
        /// None of the GUILayout calls here read these options.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("MaxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
    }
}
