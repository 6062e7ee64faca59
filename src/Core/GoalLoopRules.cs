/*
 * Pure rules over GoalLoopGoal: format checks for ids, keys and positions, the
 * resource-to-executor mapping, and the quantity arithmetic that turns a goal's ledger plus live
 * held and chest counts into counted progress, remaining need, deliverable units, carry capacity,
 * portion sizes and verified trip transfers. Most helpers only read the goal; ReconcileLost and
 * CreditPortion write to its Lost, Harvested and PortionCredited fields. Sums are widened to long
 * before being capped at 1,000,000.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct GoalCarryFacts
    {
        public float WeightNow;
        public float WeightLimit;
        public float UnitWeight;
        public int FreeSlots;
        public int StackSize;
        public int PartialRoom;
        /// <summary>
        /// Unknown leaves the weights as NaN, which makes Capacity return 0 until real carry facts
        /// are supplied.
        /// </summary>
        public static GoalCarryFacts Unknown =>
            new GoalCarryFacts { WeightNow = float.NaN, WeightLimit = 300f, UnitWeight = float.NaN };
    }

    public static class GoalLoopRules
    {
        public static bool ValidId(string id)
        {
            // Accepts only the 32-hex-digit form without hyphens that Guid's N format produces.
            return id != null && id.Length == 32 && Guid.TryParseExact(id, "N", out _);
        }

        /// <summary>
        /// Returns false only when the threat has a visible cause and there was no recent
        /// engagement.
        /// </summary>
        public static bool DangerInterrupts(bool visibleThreatCause, bool engagedRecently) =>
            !visibleThreatCause || engagedRecently;

        public static bool FinitePoint(float x, float y, float z) =>
            !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(y) && !float.IsInfinity(y)
            && !float.IsNaN(z) && !float.IsInfinity(z) && Math.Abs(x) <= 15000f
            && Math.Abs(z) <= 15000f && y >= -1000f && y <= 5000f;

        public static bool ValidKey(string key, bool allowEmpty)
        {
            // A key reads id:hash, at most 40 characters, with a nonzero 64-bit id and a nonzero
            // unsigned 32-bit hash; "12:345" passes while ":345", "12:" and "12:0" fail.
            if (key == null || key.Length > 40) return false;
            if (key.Length == 0) return allowEmpty;
            int split = key.IndexOf(':');
            return split > 0 && split < key.Length - 1
                && long.TryParse(key.Substring(0, split), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var id) && id != 0
                && uint.TryParse(key.Substring(split + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var hash) && hash != 0;
        }

        public static bool SupportedResource(string resource)
        {
            return resource != null && (ForageHarvestPlan.TryKind(resource, out _)
                || (TargetGatherFilter.Supported(resource) && TargetGatherRequest.IsSupportedPrefab(resource)));
        }

        public static GoalExecutorKind ExecutorFor(string resource)
        {
            // Any resource that is not a forage harvest kind maps to Gather, without a
            // SupportedResource check.
            return ForageHarvestPlan.TryKind(resource, out _)
                ? GoalExecutorKind.Harvest : GoalExecutorKind.Gather;
        }

        public static int CreditedCarry(GoalLoopGoal g)
        {
            // Units harvested but neither delivered nor lost, floored at zero: 10 harvested, 4
            // delivered, 1 lost gives 5.
            return (int)Math.Max(0L, (long)g.Harvested - g.Delivered - g.Lost);
        }

        // Gather quantity is units credited by this goal, capped by what is actually held.
        public static int Carried(GoalLoopGoal g, int held)
        {
            int h = Math.Max(0, held);
            // Deliver mode counts everything held; otherwise held units beyond the credited carry
            // are not the goal's, so credited 5 and held 8 gives 5.
            return g.Mode == GoalQuantityMode.Deliver ? h : Math.Min(CreditedCarry(g), h);
        }

        // The known stock is the larger of the observed total and the baseline plus delivered units.
        public static int KnownStock(GoalLoopGoal g)
        {
            // Baseline 30, 5 delivered and 32 seen gives max(32, 35) = 35; with both at -1 the
            // result is 0.
            long observed = Math.Max(0, g.StockSeen);
            long known = g.StockBaseline >= 0 ? (long)g.StockBaseline + g.Delivered : 0;
            return (int)Math.Min(1000000L, Math.Max(observed, known));
        }

        public static int Counted(GoalLoopGoal g, int held, int chestStock)
        {
            int carried = Carried(g, held);
            // A live chest count of 0 or more replaces KnownStock; e.g. target-stock chest 40 plus
            // 5 carried counts 45, so Remaining for target 50 is 5.
            if (g.Mode == GoalQuantityMode.TargetStock)
            {
                int stock = chestStock >= 0 ? chestStock : KnownStock(g);
                return (int)Math.Min(1000000L, (long)stock + carried);
            }
            return (int)Math.Min(1000000L, (long)g.Delivered + carried);
        }

        public static int Remaining(GoalLoopGoal g, int held, int chestStock) => Math.Max(0, g.Target - Counted(g, held, chestStock));

        /// <summary>
        /// An authoritative visible-inventory decrease is lost evidence for an unserved
        /// gather goal.
        /// </summary>
        public static int ReconcileLost(GoalLoopGoal g, int held)
        {
            // No loss is booked in Deliver mode or during a trip; otherwise credited 5 with held 3
            // adds 2 to Lost and returns 2.
            if (g.Mode == GoalQuantityMode.Deliver || g.TripActive) return 0;
            int missing = CreditedCarry(g) - Math.Max(0, held);
            if (missing <= 0) return 0;
            g.Lost = (int)Math.Min(1000000L, (long)g.Lost + missing);
            return missing;
        }

        public static int Deliverable(GoalLoopGoal g, int held, int chestStock)
        {
            int carried = Carried(g, held);
            // Deliver and TargetStock modes cap the handover at what the target still needs;
            // NewUnits delivers all credited carry.
            if (g.Mode == GoalQuantityMode.Deliver)
                return Math.Max(0, Math.Min(carried, g.Target - g.Delivered));
            if (g.Mode == GoalQuantityMode.TargetStock)
            {
                int stock = chestStock >= 0 ? chestStock : KnownStock(g);
                return Math.Max(0, Math.Min(carried, g.Target - stock));
            }
            return carried;
        }

        public static int CreditPortion(GoalLoopGoal g, int collected)
        {
            // collected is the portion's running total, so repeated reports credit only growth:
            // limit 10, credited 4, collected 7 adds 3; collected 12 is capped at 10.
            if (g.PortionToken == 0) return 0;
            int actual = Math.Max(0, Math.Min(collected, g.PortionLimit));
            int newly = actual - g.PortionCredited;
            if (newly <= 0) return 0;
            g.PortionCredited = actual;
            g.Harvested = (int)Math.Min(1000000L, (long)g.Harvested + newly);
            return newly;
        }

        public static int Capacity(in GoalCarryFacts f)
        {
            // Any unknown or negative input yields zero capacity.
            if (float.IsNaN(f.WeightNow) || float.IsInfinity(f.WeightNow) || f.WeightNow < 0
                || float.IsNaN(f.WeightLimit) || float.IsInfinity(f.WeightLimit) || f.WeightLimit <= 0
                || float.IsNaN(f.UnitWeight) || float.IsInfinity(f.UnitWeight) || f.UnitWeight < 0
                || f.FreeSlots < 0 || f.PartialRoom < 0 || f.StackSize < 1) return 0;

            // A 20-unit weight margin is kept below the limit: limit 300, now 250, unit weight 2
            // leaves 30, so 15 by weight; partial room 5 plus one free slot of 50 gives 55 by
            // slots, result 15. Weightless units are bounded by slots alone.
            double positive = f.WeightLimit - 20d - f.WeightNow;
            if (positive <= 0) return 0;
            double byWeight = f.UnitWeight <= 0 ? int.MaxValue : Math.Floor(positive / f.UnitWeight);
            double bySlots = f.PartialRoom + (double)f.FreeSlots * f.StackSize;
            return (int)Math.Max(0, Math.Min(Math.Min(byWeight, bySlots), 1000000d));
        }

        public static int PortionSize(int remaining, int capacity)
        {
            // A portion never exceeds 20 units, the remaining need or the capacity.
            return Math.Max(0, Math.Min(Math.Min(remaining, 20), capacity));
        }

        // A trip proves transfer only if the pouch and chest totals actually changed.
        public static int VerifiedTripMoved(GoalLoopGoal g, int heldNow, int chestNow, out bool verifiable)
        {
            // Only units that both left the pouch and arrived in the chest count: held 12 to 2 and
            // chest 40 to 47 verify 7. An unknown chest count makes the trip unverifiable.
            verifiable = g.TripActive && g.TripHeldBefore >= 0 && g.TripChestBefore >= 0
                && chestNow >= 0;
            if (!verifiable) return 0;
            int outbound = Math.Max(0, g.TripHeldBefore - Math.Max(0, heldNow));
            int inbound = Math.Max(0, chestNow - g.TripChestBefore);
            return Math.Min(outbound, inbound);
        }

        public static string Describe(GoalLoopGoal g) =>
            $"{g.Resource} x{g.Target.ToString(CultureInfo.InvariantCulture)} [{g.Mode}/{g.Phase}"
            + (g.Paused ? "/paused:" + g.PauseReason : "")
            + (g.Block != GoalBlock.None ? "/blocked:" + g.Block : "") + "] harvested=" + g.Harvested
            + " delivered=" + g.Delivered + " lost=" + g.Lost;
    }
}
