using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// Measures the water on the way to a grave: the route is sampled at even steps and every
    /// stretch where the water stands deeper than the body's swim depth counts as swum. A sample
    /// whose depth is unknown (ground not loaded) makes the whole measure incomplete, since a
    /// guessed depth could decide a swim nobody measured.
    /// </summary>
    public static class DeathSwimRoute
    {
        public static DeathSwimMeasure Measure(IReadOnlyList<RoutePoint> route, Func<float, float, float> depthAt,
            float swimDepth, float step, int maxSamples)
        {
            var m = new DeathSwimMeasure { Note = "", Measured = false };
            if (route == null || route.Count == 0 || depthAt == null || !(step > 0f) || maxSamples < 1)
            {
                m.Note = "no route";
                return m;
            }
            float length = 0f;
            for (int i = 1; i < route.Count; i++) length += Distance(route[i - 1], route[i]);
            m.RouteMeters = length;
            // A long route is sampled coarser so the samples stay within the budget. Each sample
            // past the first stands for the stretch since the one before it.
            float stride = Math.Max(step, length / maxSamples);
            float swim = 0f, previous = 0f;
            bool deep = false;
            int samples = 0, runs = 0;
            for (float d = 0f; ; d = Math.Min(length, d + stride))
            {
                PointAt(route, d, out float x, out float z);
                float depth = depthAt(x, z);
                samples++;
                if (float.IsNaN(depth) || float.IsInfinity(depth))
                {
                    m.Samples = samples;
                    m.Note = "unknown ground at " + x.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "," + z.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                    return m;
                }
                bool wasDeep = deep;
                deep = depth > swimDepth;
                if (deep && !wasDeep) runs++;
                if (deep) swim += d - previous;
                previous = d;
                if (d >= length) break;
            }
            m.Samples = samples;
            m.SwimMeters = swim;
            m.SampledMeters = length;
            m.Runs = runs;
            m.EndsInWater = deep;
            m.Measured = true;
            m.Note = samples + " samples every " + stride.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m";
            return m;
        }

        /// <summary>The swim distance a planner may rely on: NaN for an incomplete measure.</summary>
        public static float FactValue(in DeathSwimMeasure measure) => measure.Measured ? measure.SwimMeters : float.NaN;

        private static void PointAt(IReadOnlyList<RoutePoint> route, float d, out float x, out float z)
        {
            for (int i = 1; i < route.Count; i++)
            {
                float segment = Distance(route[i - 1], route[i]);
                if (d <= segment && segment > 0f)
                {
                    float t = d / segment;
                    x = route[i - 1].X + (route[i].X - route[i - 1].X) * t;
                    z = route[i - 1].Z + (route[i].Z - route[i - 1].Z) * t;
                    return;
                }
                d -= segment;
            }
            x = route[route.Count - 1].X;
            z = route[route.Count - 1].Z;
        }

        private static float Distance(RoutePoint a, RoutePoint b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
