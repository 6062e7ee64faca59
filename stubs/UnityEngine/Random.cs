// Stand-in for the Unity engine: UnityEngine.Random.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// Stays below 1, and so float Range stays below max; Unity includes both bounds.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
    }
}
