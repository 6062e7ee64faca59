// Stand-in for the Unity engine: UnityEngine.Time, advanced by the host's frame loop (StubHost.RunFrames).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static double timeAsDouble { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static double fixedTimeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float fixedTime => (float)fixedTimeAsDouble;
        public static int frameCount { get; internal set; }
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }
}
