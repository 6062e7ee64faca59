// Stand-in for the Unity engine: UnityEngine.Font, a named font (nothing is rendered).
namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; }
        public bool dynamic { get; set; } = true;
        public bool HasCharacter(char c) => dynamic;
        public static string[] GetOSInstalledFontNames() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
    }
}
