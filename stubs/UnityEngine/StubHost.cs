// Stand-in for the Unity engine's player loop: the host drives frames (RunFrames), clicks IMGUI buttons by label (Click), types text (Type), presses, holds and releases keys (Press, Hold, Release), reads what the last frame drew (Screen) and the clicks no button took (UnansweredClicks), and ends a session's world (Reset).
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
            GUI.RunFrame(Live(), Input.KeysDown);
            Input.EndFrame();
        }

        static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>();
            foreach (var b in Behaviours.ToArray()) if (b && b.isActiveAndEnabled) list.Add(b);
            return list;
        }

        // The session ends: every object is destroyed (OnDestroy runs) and forgotten; frames, timers, input, IMGUI and time start over.
        public static void Reset()
        {
            foreach (var o in Object.Live.ToArray()) if (o is GameObject g && !g.destroyed && g.transform.parent == null) g.DestroyNow();
            Object.Live.Clear(); Behaviours.Clear(); timers.Clear(); methods.Clear(); fixedAccumulated = 0;
            Input.pressed.Clear(); Input.held.Clear(); Input.released.Clear(); Input.typedBuffer = "";
            GUI.pendingClicks.Clear(); GUI.typed = null; GUI.lastFrame = new List<string>(); GUI.unanswered = new List<string>();
            Time.frameCount = 0; Time.timeAsDouble = Time.unscaledTimeAsDouble = Time.fixedTimeAsDouble = 0; Time.timeScale = 1f;
        }

        public static void Click(string label) => GUI.pendingClicks.Add(label);
        public static void Type(string text) { GUI.typed = text; Input.typedBuffer += text; }
        public static void Press(KeyCode key) => Input.pressed.Add(key);
        // A held key is down on its first frame and stays held until Release, which makes it up for one frame.
        public static void Hold(KeyCode key) { Input.pressed.Add(key); Input.held.Add(key); }
        public static void Release(KeyCode key) { if (Input.held.Remove(key)) Input.released.Add(key); }
        public static IReadOnlyList<string> Screen => GUI.lastFrame;
        public static IReadOnlyList<string> UnansweredClicks => GUI.unanswered;
        public static string PrintScreen() => string.Join(Environment.NewLine, GUI.lastFrame);
    }
}
