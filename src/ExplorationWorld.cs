/*
 * Answers scouting questions from the game's already loaded terrain alone. It reports whether a
 * grid cell's zone is loaded, the cell's height, steepness, water, interior and biome, and whether
 * a straight walk between two points stays on loaded, dry, gentle ground. Cells map to world
 * positions through a fixed 32-metre grid. Every check returns false when the zone system is
 * missing or a needed zone is not loaded, rather than loading anything.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core.Exploration;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Native, read-only evidence for the scouting ring: whether a cell's zone is loaded, the local water
    /// and slope, what biome the cell really is, and whether a corridor of loaded dry ground connects two
    /// points.
    /// </summary>
    internal sealed class ExplorationWorld : IExplorationObservationAdapter
    {
        /// <summary>
        /// Slope samples sit 10 metres from the cell centre in four directions. A 10-metre height
        /// difference therefore gives atan2(10, 10), which is 45 degrees.
        /// </summary>
        private const float SampleOffset = 10f;
        private const float StepMeters = 4f;
        /// <summary>
        /// Between consecutive 4-metre corridor steps, a height change larger than 1.6 metres
        /// rejects the whole corridor.
        /// </summary>
        private const float MaxStepRise = 1.6f;
        private const float WaterMargin = 0.05f;

        public bool TryProbeLoadedCell(long worldUid, ExplorationCell cell, out ExplorationCellFact fact)
        {
            fact = default(ExplorationCellFact);
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return false;
            float zone = 32f;
            // For example, cell (2, -1) has its centre at (2.5 × 32, 0, -0.5 × 32), which is (80,
            // 0, -16).
            Vector3 center = new Vector3((cell.X + 0.5f) * zone, 0f, (cell.Z + 0.5f) * zone);
            if (!zones.IsZoneLoaded(center)) return false;
            float ground;
            if (!zones.GetGroundHeight(center, out ground)) return false;
            float slope = 0f;
            // The centre counts toward wet as well, so a centre in liquid plus one wet side sample
            // already reaches the threshold of two.
            int wet = Liquid(center, ground) ? 1 : 0;
            int sampled = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = center + new Vector3(i == 0 ? SampleOffset : i == 1 ? -SampleOffset : 0f, 0f,
                    i == 2 ? SampleOffset : i == 3 ? -SampleOffset : 0f);
                if (!zones.IsZoneLoaded(p)) continue;
                float height;
                if (!zones.GetGroundHeight(p, out height)) continue;
                sampled++;
                slope = Math.Max(slope, Math.Abs(height - ground));
                if (Liquid(p, height)) wet++;
            }
            // The slope is the largest height difference to any loaded side sample, turned into
            // degrees over the 10-metre offset.
            double degrees = Math.Atan2(slope, SampleOffset) * 180.0 / Math.PI;
            bool water = wet >= 2 || Liquid(center, ground);
            bool interior = Character.InInterior(new Vector3(center.x, ground + 1f, center.z));
            Heightmap.Biome biome = Heightmap.FindBiome(center);
            // If no side sample was loaded, the slope is reported as 90 degrees, so an unmeasured
            // cell looks as steep as possible.
            fact = new ExplorationCellFact(worldUid, cell, 1, ground, sampled == 0 ? 90.0 : degrees, true,
                water, interior, (uint)biome);
            return true;
        }

        public bool TryProveCorridor(long worldUid, double fromX, double fromY, double fromZ,
            ExplorationIslandDecision advice)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Only walk or return advice names a target point to test, so any other decision kind
            // is refused.
            if (zones == null || (advice.Kind != ExplorationIslandDecisionKind.WalkAdvice
                && advice.Kind != ExplorationIslandDecisionKind.ReturnAdvice)) return false;
            Vector3 from = new Vector3((float)fromX, 0f, (float)fromZ);
            Vector3 to = new Vector3((float)advice.X, 0f, (float)advice.Z);
            float distance = Vector3.Distance(from, to);
            // The step count is rounded up and is at least one. A 10-metre corridor, for example,
            // gives ceil(10 / 4) = 3 steps of about 3.3 metres each, and even a zero distance
            // checks the target once.
            int steps = Math.Max(1, Mathf.CeilToInt(distance / StepMeters));
            float previous;
            // The height of the start point seeds the step-to-step comparison. An unloaded start
            // fails at once.
            if (!zones.IsZoneLoaded(from) || !zones.GetGroundHeight(from, out previous)) return false;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
                float height;
                if (!zones.IsZoneLoaded(p) || !zones.GetGroundHeight(p, out height)) return false;
                if (Math.Abs(height - previous) > MaxStepRise || Liquid(p, height)
                    || Character.InInterior(new Vector3(p.x, height + 1f, p.z))) return false;
                previous = height;
            }
            return true;
        }

        public bool CanKeepLoaded(long worldUid, ExplorationCell cell)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return false;
            float zone = 32f;
            return zones.IsZoneLoaded(new Vector3((cell.X + 0.5f) * zone, 0f, (cell.Z + 0.5f) * zone));
        }

        /// <summary>
        /// A point counts as liquid when the liquid level is above ground minus 5 centimetres.
        /// Water lying just at the surface therefore marks the point as wet.
        /// </summary>
        private static bool Liquid(Vector3 point, float height)
            => Floating.GetLiquidLevel(new Vector3(point.x, height, point.z), 0f, LiquidType.All) > height - WaterMargin;
    }
}
