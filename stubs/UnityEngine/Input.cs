// Stand-in for the Unity engine: UnityEngine.Input; keys the host pressed (StubHost.Press) are down for the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), released = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        internal static string typedBuffer = "";
        static string frameString = "";
        public static string inputString => frameString;

        internal static void BeginFrame() { down.Clear(); down.UnionWith(pressed); pressed.Clear(); up.Clear(); up.UnionWith(released); released.Clear(); frameString = typedBuffer; typedBuffer = ""; }
        internal static void EndFrame() { down.Clear(); up.Clear(); frameString = ""; }

        internal static KeyCode[] KeysDown => new List<KeyCode>(down).ToArray();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key) || held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition { get; set; }
        public static string compositionString => "";
    }
}
