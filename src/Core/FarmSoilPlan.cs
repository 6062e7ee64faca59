/*
 * Chooses where to till soil in a round plot. Refusal rejects a single point, using the plot
 * bounds and the probed terrain facts. Plan walks the points that need soil in order and probes
 * each one not already settled. Each accepted point becomes a till point, and its paint radius
 * settles the later points it covers. Covers reports whether any chosen point already reaches a
 * spot.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class FarmSoilPlan
    {
        public readonly System.Collections.Generic.List<FarmPoint> Points =
            new System.Collections.Generic.List<FarmPoint>();
        public readonly System.Collections.Generic.List<FarmPoint> Uncovered =
            new System.Collections.Generic.List<FarmPoint>();
        /// <summary>
        /// Counts refused points per reason; a reason with no refusals has no key.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<FarmSoilRefusal, int> Refused =
            new System.Collections.Generic.Dictionary<FarmSoilRefusal, int>();
    }

    public static class FarmSoil
    {
        /// <summary>Upper bound of till points in one plan.</summary>
        public const int MaximumPoints = 24;

        /// <summary>
        /// Radius one till point covers: later points inside it are covered,
        /// not retilled.
        /// </summary>
        public const float DefaultPaintRadius = 2f;
        public const float MinimumPaintRadius = .5f;
        public const float MaximumPaintRadius = 6f;

        /// <summary>
        /// Checks run in order and the first hit wins. The 0.01 m slack keeps points lying exactly
        /// on the rim inside the plot.
        /// </summary>
        public static FarmSoilRefusal Refusal(FarmPoint plotCenter, float plotRadius,
                                              FarmPoint at, FarmTillFacts facts)
        {
            if (!at.Finite || at.Flat(plotCenter) > plotRadius + .01f)
                return FarmSoilRefusal.OutOfPlot;
            if (facts.NoBuild) return FarmSoilRefusal.NoBuild;
            if (facts.Ward) return FarmSoilRefusal.Ward;
            if (facts.ForeignPiece) return FarmSoilRefusal.ForeignPiece;
            if (facts.Water) return FarmSoilRefusal.Water;
            if (facts.Steep) return FarmSoilRefusal.Steep;
            return FarmSoilRefusal.None;
        }

        /// <summary>
        /// Picks till points in order; refused points and those beyond the cap
        /// are reported as uncovered.
        /// </summary>
        public static FarmSoilPlan Plan(FarmPoint plotCenter, float plotRadius,
                                        System.Collections.Generic.IReadOnlyList<FarmPoint> needSoil,
                                        float paintRadius,
                                        System.Func<FarmPoint, FarmTillFacts> probe)
        {
            var plan = new FarmSoilPlan();
            // A non-finite centre, a plot radius outside 3 to 12 m, or a paint radius outside 0.5
            // to 6 m gives an empty plan with nothing listed as uncovered.
            if (!plotCenter.Finite || !FarmRules.ValidRadius(plotRadius) || float.IsNaN(paintRadius) ||
                paintRadius < MinimumPaintRadius || paintRadius > MaximumPaintRadius) return plan;
            // Marks points already settled: refused, beyond the cap, or inside an earlier till
            // point's radius. Settled points are neither probed nor listed again.
            bool[] consumed = new bool[needSoil.Count];
            for (int i = 0; i < needSoil.Count; i++)
            {
                if (consumed[i]) continue;
                FarmPoint p = needSoil[i];
                FarmSoilRefusal refusal = Refusal(plotCenter, plotRadius, p, probe(p));
                if (refusal != FarmSoilRefusal.None)
                {
                    int n;
                    plan.Refused.TryGetValue(refusal, out n);
                    plan.Refused[refusal] = n + 1;
                    plan.Uncovered.Add(p);
                    consumed[i] = true;
                    continue;
                }
                // Once 24 till points are chosen, each remaining unsettled point is listed as
                // uncovered. Points already covered by earlier till points are not listed.
                if (plan.Points.Count >= MaximumPoints)
                {
                    plan.Uncovered.Add(p);
                    consumed[i] = true;
                    continue;
                }
                plan.Points.Add(p);
                // Starts at i, so the chosen point also marks itself. Example with radius 2 on one
                // line: points at 0, 1 and 3 give till points at 0 and 3, because 1 lies within 2
                // of 0.
                for (int n = i; n < needSoil.Count; n++)
                    if (!consumed[n] && needSoil[n].Flat(p) <= paintRadius)
                        consumed[n] = true;
            }
            return plan;
        }

        public static bool Covers(System.Collections.Generic.IReadOnlyList<FarmPoint> tillPoints,
                                  float paintRadius, FarmPoint spot)
        {
            // An empty list covers nothing.
            return System.Linq.Enumerable.Any(tillPoints, p => p.Flat(spot) <= paintRadius);
        }
    }
}
