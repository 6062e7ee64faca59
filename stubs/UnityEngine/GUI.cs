// Stand-in for the Unity engine: UnityEngine.GUI (IMGUI); records what each frame draws, answers the host's clicks (by label) and typed text.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        internal static List<string> lastFrame = new List<string>();
        static List<string> frame = new List<string>();
        internal static readonly List<string> pendingClicks = new List<string>();
        internal static string typed;
        static List<string> clicks = new List<string>();

        internal static void BeginFrame() { frame = new List<string>(); clicks = new List<string>(pendingClicks); pendingClicks.Clear(); }
        internal static void EndFrame() { lastFrame = frame; typed = null; }
        internal static void Draw(string line) => frame.Add(line);
        internal static bool Clicked(string label)
        {
            if (!enabled || label == null) return false;
            int i = clicks.IndexOf(label);
            if (i < 0) i = clicks.IndexOf(label.Trim());
            if (i < 0) return false;
            clicks.RemoveAt(i);
            return true;
        }
        internal static string Field(string text)
        {
            if (typed == null) return text ?? "";
            var t = typed; typed = null; return t;
        }

        public static bool enabled { get; set; } = true;
    }
}
