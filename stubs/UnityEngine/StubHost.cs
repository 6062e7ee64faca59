// Stand-in for the Unity engine's player loop: the host drives frames (RunFrames), clicks IMGUI buttons by label (Click), types text (Type), presses keys (Press) or holds them over frames (Hold, Release), drags the mouse (Drag), reads what the last frame drew (Screen) and the clicks no button took (UnansweredClicks), and quits (Quit).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class StubHost
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<(double at, Action run)> timers = new List<(double, Action)>();
        static readonly Dictionary<(System.Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        static double fixedAccumulated;

        internal static void Later(double at, Action run) => timers.Add((at, run));

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!methods.TryGetValue(key, out var m))
            {
                for (System.Type t = b.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public static void RunFrames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTimeAsDouble += deltaTime;
            Time.timeAsDouble += Time.deltaTime;
            Input.BeginFrame();
            foreach (var t in timers.ToArray()) if (t.at <= Time.timeAsDouble) { timers.Remove(t); t.run(); }
            foreach (var b in Live()) if (!b.started) { b.started = true; Send(b, "Start"); }
            fixedAccumulated += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedAccumulated >= Time.fixedDeltaTime - 1e-6)
            {
                fixedAccumulated -= Time.fixedDeltaTime;
                Time.fixedTimeAsDouble += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (var b in Live()) Send(b, "FixedUpdate");
            }
            Time.deltaTime = frameDelta;
            foreach (var b in Live()) Send(b, "Update");
            foreach (var b in Live()) Send(b, "LateUpdate");
            GUI.RunFrame(Live(), Input.KeysDown, Input.KeysUp);
            Input.EndFrame();
        }

        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var b in Behaviours.ToArray()) if (b && b.isActiveAndEnabled) list.Add(b);
            return list;
        }

        // The application quits: every object is destroyed (OnDestroy runs).
        public static void Quit()
        {
            foreach (var o in Object.Live.ToArray()) if (o is GameObject g && !g.destroyed && g.transform.parent == null) g.DestroyNow();
        }

        public static void Click(string label) => GUI.pendingClicks.Add(label);
        public static void Type(string text) { GUI.typed = text; Input.typedBuffer += text; }
        public static void Press(KeyCode key) => Input.Hold(key, 1);
        // The key is down from the next frame until Release (or for `frames` frames), then up for one frame.
        public static void Hold(KeyCode key, int frames = int.MaxValue) => Input.Hold(key, frames);
        public static void Release(KeyCode key) => Input.holds.Remove(key);
        // The left mouse button goes down at one screen point (GUI space, y down), moves to the other, and is released: one frame each.
        public static void Drag(Vector2 from, Vector2 to) => GUI.mouse.AddRange(new[] { (EventType.MouseDown, from), (EventType.MouseDrag, to), (EventType.MouseUp, to) });
        public static IReadOnlyList<string> Screen => GUI.lastFrame;
        public static IReadOnlyList<string> UnansweredClicks => GUI.unanswered;
        public static string PrintScreen() => string.Join(Environment.NewLine, GUI.lastFrame);
    }
}
