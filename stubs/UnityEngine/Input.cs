// Stand-in for the Unity engine: UnityEngine.Input; a key the host pressed (StubHost.Press) or held (StubHost.Hold) is down on its first frame, held while its frames last, up on the frame after.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly Dictionary<KeyCode, int> holds = new Dictionary<KeyCode, int>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        internal static string typedBuffer = "";
        static string frameString = "";
        public static string inputString => frameString;

        internal static void Hold(KeyCode key, int frames) => holds[key] = System.Math.Max(frames, holds.TryGetValue(key, out int n) ? n : 0);
        internal static void BeginFrame()
        {
            var now = new HashSet<KeyCode>();
            foreach (var k in new List<KeyCode>(holds.Keys)) { now.Add(k); if (--holds[k] <= 0) holds.Remove(k); }
            down.Clear(); down.UnionWith(now); down.ExceptWith(held);
            up.Clear(); up.UnionWith(held); up.ExceptWith(now);
            held.Clear(); held.UnionWith(now);
            frameString = typedBuffer; typedBuffer = "";
        }
        internal static void EndFrame() { down.Clear(); up.Clear(); frameString = ""; }

        internal static KeyCode[] KeysDown => new List<KeyCode>(down).ToArray();
        internal static KeyCode[] KeysUp => new List<KeyCode>(up).ToArray();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool anyKeyDown => down.Count > 0;
        /// <summary>
        /// Settable here and moved only by GUI.RunFrame from the host's mouse events; Unity's is
        /// read-only and follows the real pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// Always empty: no IME composition exists here, unlike Unity.
        /// </summary>
        public static string compositionString => "";
    }
}
