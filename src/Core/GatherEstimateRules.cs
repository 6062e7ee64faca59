using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A gathering estimate: what the NPC could reach for a named item in the area, how long that
    /// takes, and how many trips it would take to carry. A read-only forecast, not a work order.
    /// </summary>
    public sealed class GatherEstimate
    {
        public int Units { get; }
        public double Seconds { get; }
        public int Trips { get; }
        /// <summary>Sources needed to cover the request.</summary>
        public int SourcesUsed { get; }
        /// <summary>Units offered by all workable sources.</summary>
        public double Available { get; }
        /// <summary>
        /// This is measured against the units of all workable sources, not only those of the
        /// sources used.
        /// </summary>
        public bool Enough => Available >= Units;

        internal GatherEstimate(int units, double seconds, int trips, int sources, double available)
        {
            Units = units;
            Seconds = seconds;
            Trips = trips;
            SourcesUsed = sources;
            Available = available;
        }
    }

    /// <summary>
    /// Which sources a gathering estimate would reach, and for how long. A read-only forecast: it
    /// answers "how much X can be gathered from here, and in how long" without starting any work.
    /// </summary>
    public static class GatherEstimateRules
    {
        /// <param name="carryBase">The carry weight the trip count starts from.</param>
        public static GatherEstimate Estimate(string item, int units, double npcX, double npcZ,
            IReadOnlyList<SourceYieldCandidate> sources, IReadOnlyList<SourceYieldTool> tools,
            double depositFraction, double carryBase = 0)
        {
            // A zero or negative request returns an all-zero estimate before the sources are read.
            if (units <= 0)
                return new GatherEstimate(0, 0, 0, 0, 0);
            // Only valid, workable sources with a positive score count. Ties go to the nearer
            // source, then the lower Id, so the same input always ranks the same way.
            var ranked = sources.Where(s => SourceYieldRules.Valid(in s) && SourceYieldRules.Workable(in s, tools))
                .Select(s => new { Source = s, Score = SourceYieldRules.Score(in s, s.Distance, tools) })
                .Where(x => x.Score > 0).OrderByDescending(x => x.Score).ThenBy(x => x.Source.Distance).ThenBy(x => x.Source.Id).ToList();
            var total = ranked.Sum(x => x.Source.Units);
            // Walk the ranked sources, just enough to cover the request, to time the workable
            // part; what lies beyond the cap is left out of the seconds it would take.
            var used = new List<SourceYieldCandidate>();
            var walked = 0.0;
            foreach (var x in ranked)
            {
                // Sources are taken whole, so the walk can overshoot: a request for 10 against
                // sources of 8 and 8 uses both.
                if (walked >= units) break;
                used.Add(x.Source);
                walked += x.Source.Units;
            }
            var seconds = 0.0;
            foreach (var source in used) seconds += SourceYieldRules.Seconds(in source, 0, tools);
            var points = used.Select(s => new GatherPoint(s.Id, s.X, s.Z, s.Units, 0)).ToList();
            var walk = GatherRoute.Plan(npcX, npcZ, points, 16, 6);
            // Route length becomes time at 4 metres per second, so a 120 m route adds 30 s.
            seconds += walk.Metres / 4.0;
            // Trips are worked out from the requested units, not from what the sources hold.
            var trips = GatherLoadRules.TripsNeeded(300, carryBase, item, units, depositFraction);
            return new GatherEstimate(units, seconds, trips, used.Count, total);
        }

        /// <summary>
        /// The estimate told as one line of text.
        /// </summary>
        public static string Line(GatherEstimate estimate, string item, Func<string, string> nameOf,
            Func<SourceYieldTexts.Entry, string> pick, bool english)
        {
            if (estimate == null || estimate.Units <= 0) return "";
            var kind = GatherBestTexts.KindName(GatherCatalog.KindOf(item), pick);
            // A known kind follows the count; otherwise the item's own name is used.
            var what = kind.Length > 0 ? estimate.Units.ToString(CultureInfo.InvariantCulture) + " " + kind
                : estimate.Units.ToString(CultureInfo.InvariantCulture) + " × " + nameOf(item ?? "");
            // A trip count of zero is still shown as one trip.
            return string.Format(CultureInfo.InvariantCulture, pick(GatherBestTexts.Get("gatherbest.estimate")),
                what, GatherBestTexts.Duration(estimate.Seconds, pick), GatherBestTexts.Trips(Math.Max(1, estimate.Trips), pick, english));
        }
    }
}
