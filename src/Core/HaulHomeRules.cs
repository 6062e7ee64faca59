using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Long wood haul in portions: fell enough, carry home, and think again at home.
    /// The portion arithmetic, the order check and the site rules answer here.
    /// </summary>
    public static class HaulHomeRules
    {
        /// <summary>
        /// Portion size. What the companion was given in the order, else the fixed portion of two hundred.
        /// </summary>
        public static int SegmentCap(int overrideCap)
        {
            // An override counts only from 1 to 200. Zero, a negative number or anything above 200
            // falls back to 200, so an override of 250 gives 200.
            return overrideCap >= 1 && overrideCap <= 200 ? overrideCap : 200;
        }

        /// <summary>What is left to carry, cut to the portion and to at most two hundred at once.</summary>
        public static int SegmentSize(int total, int deliveredSoFar, int cap)
        {
            if (total < 1 || cap < 1) return 0;
            // A negative delivered count is read as zero. Delivering more than the total leaves a
            // negative remainder, which the clamp below turns into zero.
            long remaining = (long)total - Math.Max(0, deliveredSoFar);
            // The cap is cut to 200 again, so a caller that skips SegmentCap still gets portions
            // of at most 200. Example: total 700, delivered 600, cap 200 gives 100.
            return (int)Math.Max(0L, Math.Min(remaining, Math.Min(cap, 200)));
        }

        /// <summary>The next portion, or nothing when the whole order is already home.</summary>
        public static bool NextSegment(int total, int deliveredSoFar, int cap, out int size)
        {
            size = SegmentSize(total, deliveredSoFar, cap);
            // A size of zero means the whole order is home and no further portion starts.
            return size >= 1;
        }

        /// <summary>Home so far, never busting the one-million ceiling.</summary>
        public static int TotalDelivered(int before, int segmentDelivered)
        {
            // Negative inputs count as zero. The sum is taken in long so it cannot wrap before the
            // ceiling applies: 999,900 plus 500 gives 1,000,000.
            return (int)Math.Min(1000000L, (long)Math.Max(0, before) + Math.Max(0, segmentDelivered));
        }

        /// <summary>What still has to go, never below nothing.</summary>
        public static int Remaining(int total, int before, int segmentDelivered)
        {
            // Example: total 1000, 800 delivered before and 300 in this portion gives 0, not -100.
            return Math.Max(0, total - TotalDelivered(before, segmentDelivered));
        }

        /// <summary>
        /// Whether the companion may carry wood home, and to which base chest.
        /// The saved home comes first when it has a chest and lies within reach;
        /// otherwise a chest right here serves as the base.
        /// </summary>
        public static HomeRefusal PlanOrder(in HomeOrderFacts f, out HomeBase chosen)
        {
            chosen = HomeBase.None;
            // The checks run as host, then resource, then quantity, then base chest, so the
            // refusal names the first rule that fails.
            if (!f.HostSingle) return HomeRefusal.NotHost;
            if (!string.Equals(f.Resource, "Wood", StringComparison.Ordinal)) return HomeRefusal.NotWood;
            if (f.Quantity < 1 || f.Quantity > 1000) return HomeRefusal.Quantity;
            // A NaN or negative distance disqualifies the saved home. When it qualifies, it wins
            // even if a chest stands right here.
            if (f.HomeKnown && f.HomeChest && !float.IsNaN(f.HomeDistance)
                && f.HomeDistance >= 0f && f.HomeDistance <= f.Reach)
            { chosen = HomeBase.SavedHome; return HomeRefusal.None; }
            if (f.HereChest) { chosen = HomeBase.Here; return HomeRefusal.None; }
            return HomeRefusal.NoBaseChest;
        }

        /// <summary>How far from home a site may stand: the own reach, the longer one only when granted on top of it.</summary>
        public static float Reach(bool tripsOn, bool rightGranted, float maxDistance)
        {
            // Fifty meters is the companion's own reach. The longer reach needs both trips enabled
            // and the right granted.
            if (!tripsOn || !rightGranted) return 50f;
            float fromPoint = LongTripRules.MaxSiteMeters(maxDistance);
            // A long-trip limit shorter than 50 m never shrinks the reach below the companion's
            // own.
            return fromPoint > 50f ? fromPoint : 50f;
        }

        /// <summary>Whether a home-to-site reading says the site stands where it should.</summary>
        public static bool WithinLocalReach(float homeToSite)
        {
            return !float.IsNaN(homeToSite) && homeToSite >= 0f
                && homeToSite <= 50f;
        }

        /// <summary>Whether a stop is really about the distance or the trees on this site.</summary>
        public static bool SiteProblem(GoalBlock block)
        {
            return block == GoalBlock.NothingFound || block == GoalBlock.NoPath
                || block == GoalBlock.NoProgress;
        }

        /// <summary>Whether one more move may still be tried, on every transition alike.</summary>
        public static bool MayMoveSite(GoalBlock block, int movesUsed)
        {
            // At most twelve site moves are allowed per order.
            return SiteProblem(block) && movesUsed < 12;
        }

        /// <summary>Whether the companion is at home with wood already aboard and nothing comes out.</summary>
        public static bool DeliveryStuck(GoalBlock block, int carried)
        {
            // NoProgress with wood aboard means delivering at home is stuck, not that the site ran
            // out.
            return block == GoalBlock.NoProgress && carried > 0;
        }

        /// <summary>Whether a stop is really about the distance or the trees, given what is aboard.</summary>
        public static bool SiteProblem(GoalBlock block, int carried)
        {
            // With wood aboard, NoProgress stops counting as a site problem, so it cannot use up
            // site moves.
            return SiteProblem(block) && !DeliveryStuck(block, carried);
        }

        /// <summary>Whether one more move may still be tried, given what is aboard.</summary>
        public static bool MayMoveSite(GoalBlock block, int carried, int movesUsed)
        {
            return SiteProblem(block, carried) && movesUsed < 12;
        }

        /// <summary>Whether the load aboard is what the strategy asked for.</summary>
        public static bool TripLoadReached(int carried, int tripLoad)
        {
            // A trip load of zero or below is never reached.
            return tripLoad > 0 && carried >= tripLoad;
        }

        /// <summary>Whether the axe is worth going after again: stopped by it, few tries spent, and spaced out.</summary>
        public static bool ShouldTryRepair(GoalBlock block, int triesUsed, double secondsSinceLast)
        {
            // At most three repair tries, each at least 30 s after the last. NaN means there was
            // no earlier try.
            return block == GoalBlock.NoTool && triesUsed < 3
                && (double.IsNaN(secondsSinceLast) || secondsSinceLast >= 30d);
        }
    }
}
