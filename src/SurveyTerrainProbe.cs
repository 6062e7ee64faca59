using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// NATIVE (read-only, emits no gameplay event) terrain probe for point selection and execution safety.
    /// It reads the already-loaded zone only: a value that would require loading or generating a zone is
    /// reported as <c>Loaded = false</c>, never fetched. Sampling is bounded.
    /// </summary>
    internal sealed class SurveyTerrainProbe : ISurveyTerrain
    {
        /// <summary>Sample spacing along the segment. Small enough that a swimmable pool between two dry
        /// candidates cannot slip through; the count is additionally clamped by <see cref="MaximumSamples"/>.</summary>
        internal const float SampleSpacing = 4f;
        internal const int MaximumSamples = 24;
        /// <summary>Rise-plus-drop over horizontal distance above this is a climb or a drop the body cannot
        /// pass.</summary>
        internal const float SteepRatio = 0.9f;

        public SurveyProbe Probe(float fromX, float fromY, float fromZ, float x, float z)
        {
            // The flags start permissive, and samples can only clear Dry and BiomeAllowed, never
            // set them back.
            SurveyProbe probe = new SurveyProbe { BiomeAllowed = true, Dry = true };
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return Unloaded(probe);
            Vector3 origin = new Vector3(fromX, fromY, fromZ);
            Vector3 target = new Vector3(x, fromY, z);
            float groundY;
            if (!zones.IsZoneLoaded(target) || !zones.GetGroundHeight(target, out groundY)
                || float.IsNaN(groundY) || float.IsInfinity(groundY)) return Unloaded(probe);
            probe.Loaded = true;
            probe.GroundY = groundY;
            float distance = SurveyPlan.Distance(fromX, fromZ, x, z);
            // 30 m gives ceil(7.5) = 8 samples. Beyond 96 m the cap of 24 spaces samples more than
            // 4 m apart.
            int samples = Mathf.Min(MaximumSamples, Mathf.Max(1, Mathf.CeilToInt(distance / SampleSpacing)));
            float previousY = fromY;
            float previousDistance = 0f;
            for (int i = 1; i <= samples; i++)
            {
                float t = i / (float)samples;
                Vector3 p = new Vector3(Mathf.Lerp(fromX, x, t), fromY, Mathf.Lerp(fromZ, z, t));
                float groundY2;
                // A single unloaded sample makes the whole result Unloaded, even though Loaded was
                // already set.
                if (!zones.IsZoneLoaded(p) || !zones.GetGroundHeight(p, out groundY2)
                    || float.IsNaN(groundY2) || float.IsInfinity(groundY2)) return Unloaded(probe);
                Vector3 on = new Vector3(p.x, groundY2, p.z);
                if (Character.InInterior(on)) probe.Interior = true;
                // Lava also counts as not dry.
                if (Floating.GetLiquidLevel(on, 0f, LiquidType.All) > groundY2 - 0.05f || zones.IsLava(on, false)) probe.Dry = false;
                // One sample outside Meadows disallows the whole segment.
                if (Heightmap.FindBiome(on) != Heightmap.Biome.Meadows) probe.BiomeAllowed = false;
                // Every sample segment is measured for slope, so a steep climb or a drop sitting between
                // two dry candidates is not missed.
                float span = Mathf.Max(0.5f, distance * t - previousDistance);
                // The span is at least 0.5 m, so a zero-length step never divides by zero. A 3.8 m
                // rise over 4 m gives 0.95, which is steep.
                if (Mathf.Abs(groundY2 - previousY) / span > SteepRatio) probe.Steep = true;
                previousY = groundY2;
                previousDistance = distance * t;
            }
            // The path query runs only when every sample passed; otherwise PathAvailable keeps its
            // default.
            if (!probe.Interior && probe.Dry && !probe.Steep && probe.BiomeAllowed)
            {
                Vector3 onTarget = new Vector3(x, groundY, z);
                probe.PathAvailable = Pathfinding.instance != null
                    && Pathfinding.instance.HavePath(origin, onTarget, Pathfinding.AgentType.HumanoidNoSwim);
            }
            return probe;
        }

        /// <summary>
        /// Only Loaded changes; any fields already set are returned as they were.
        /// </summary>
        private static SurveyProbe Unloaded(SurveyProbe probe)
        {
            probe.Loaded = false;
            return probe;
        }
    }
}
