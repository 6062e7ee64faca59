// Stand-in for the Unity engine: UnityEngine.Time, advanced by the host's frame loop (StubHost.RunFrames); frames pass at once, so the real-time clock is the unscaled one.
namespace UnityEngine
{
    public static class Time
    {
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
        public static double realtimeSinceStartupAsDouble => unscaledTimeAsDouble;
        public static float realtimeSinceStartup => (float)unscaledTimeAsDouble;
    }
}
