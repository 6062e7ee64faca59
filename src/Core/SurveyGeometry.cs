/*
 * Lays out survey waypoints on concentric rings around an anchor and measures how much of the disc
 * the visited ones have seen. Generate sizes the rings from the view distance, shrinks the
 * per-ring counts until they fit the waypoint cap, and emits points ring by ring, innermost first.
 * CoveragePercent samples a grid over the disc and counts the samples that lie within view range
 * of any Visited waypoint.
 */
using System;
using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core {
    public static class SurveyGeometry {
        public const float RingSpacingFactor = 1.7f;
        public const float ArcSpacingFactor = 1.9f;

        /// <summary>
        /// Example: radius 48, view 12 and cap 24 give spacing 20.4 and 3 rings at radii 16, 32 and
        /// 48, wanting 5, 9 and 14 sectors (28 in all). Five shrinks by 0.95 bring them to 4, 7 and
        /// 11, a total of 22. Capping rings at a third of maxWaypoints lets the 3-per-ring floor
        /// fit under the cap.
        /// </summary>
        public static List<SurveyWaypoint> Generate(float ax, float ay, float az, float radius, float view, int maxWaypoints) {
            float spacing = Math.Min(60f, Math.Max(8f, view * RingSpacingFactor));
            int rings = Math.Max(1, (int)Math.Ceiling(radius / spacing));
            rings = Math.Min(rings, Math.Max(1, maxWaypoints / 3));
            double arcLength = Math.Max(4d, view * ArcSpacingFactor);
            var desired = new int[rings]; var sectors = new int[rings];
            for (int i = 0; i < rings; i++) {
                double r = radius * (i + 1) / rings;
                desired[i] = sectors[i] = Math.Max(3, (int)Math.Ceiling((2 * Math.PI * r) / arcLength));
            }
            double factor = 1.0;
            for (int iteration = 0; iteration < 400 && Sum(sectors) > maxWaypoints; iteration++) {
                factor *= 0.95; for (int i = 0; i < rings; i++) sectors[i] = Math.Max(3, (int)Math.Ceiling(desired[i] * factor));
            }
            var result = new List<SurveyWaypoint>(Sum(sectors));
            // previousAngle carries the last theta of the prior ring, so each ring starts half of
            // its own step past where the previous ring ended.
            double previousAngle = 0;
            for (int ring = 0; ring < rings; ring++) {
                double r = radius * (ring + 1) / rings;
                double spacingAngle = 2 * Math.PI / sectors[ring];
                double angle = ring == 0 ? 0 : previousAngle + spacingAngle / 2; // stagger alternate rings
                for (int sector = 0; sector < sectors[ring]; sector++) {
                    double theta = angle + sector * spacingAngle;
                    // Sin feeds X and Cos feeds Z, so theta 0 lies on +Z from the anchor. Every
                    // waypoint takes the anchor's height until TrySelectNext replaces Y with the
                    // probed ground height.
                    result.Add(new SurveyWaypoint {
                        X = ax + (float)(r * Math.Sin(theta)), Y = ay, Z = az + (float)(r * Math.Cos(theta))
                    });
                    previousAngle = theta;
                }
            }
            return result;
        }
        private static int Sum(int[] values) { int total = 0; foreach (int v in values) total += v; return total; }

        /// <summary>
        /// The grid step is at least 2 m and one twenty-fourth of the radius: radius 48 gives step
        /// 2 and a 49 by 49 grid, of which only points inside the disc are sampled. Distances are
        /// horizontal only, and the result is the covered share rounded to a whole percent. A null
        /// plan or a non-positive radius gives 0.
        /// </summary>
        public static int CoveragePercent(SurveyPlan plan) {
            if (plan == null || plan.Radius <= 0f) return 0;
            float step = Math.Max(2f, plan.Radius / 24f); int extent = (int)Math.Ceiling(plan.Radius / step);
            float view2 = plan.ViewRadius * plan.ViewRadius; float radius2 = plan.Radius * plan.Radius;
            int sampled = 0, covered = 0;
            for (int ix = -extent; ix <= extent; ix++) for (int iz = -extent; iz <= extent; iz++) {
                float ox = ix * step, oz = iz * step; if (ox * ox + oz * oz > radius2) continue; sampled++;
                float sx = plan.AnchorX + ox, sz = plan.AnchorZ + oz; bool hit = false;
                foreach (var wp in plan.Waypoints) if (wp.State == SurveyWaypointState.Visited) {
                    float dx = wp.X - sx, dz = wp.Z - sz; if (dx * dx + dz * dz <= view2) { hit = true; break; }
                }
                if (hit) covered++;
            }
            return sampled == 0 ? 0 : (int)Math.Round(100.0 * covered / sampled);
        }
    }
}
