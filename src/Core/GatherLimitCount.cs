/*
 * Combines carried units with the contents of nearby chests into a stock figure and compares it
 * with a GatherLimitTable to decide whether gathering may go on; it also paces how often that
 * check runs during a task. FromStorage turns storage snapshots into samples, and Count filters
 * those by range, duplicate key and confidence into a GatherStock. GatherLimitRules.Decide turns
 * that stock and the table into a decision, which AllowedUnits and GatherLimitHold consume. Only
 * fresh chests with a finite distance inside the range add units; the other in-range chests are
 * tallied as unknown. Sums are capped at one billion.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct GatherChestSample
    {
        public readonly string Key;
        public readonly int Units;
        public readonly GatherChestConfidence Confidence;
        public readonly float DistanceToBase;
        public GatherChestSample(string key, int units, GatherChestConfidence confidence, float distanceToBase)
        {
            Key = key ?? "";
            Units = units;
            Confidence = confidence;
            DistanceToBase = distanceToBase;
        }

        /// <summary>
        /// Returns Unknown when either time fails the StorageBudget.Finite check, observedAt is
        /// negative, or now is before observedAt; otherwise an age of up to 180 is Fresh. Example:
        /// observed at 100 and now 250 gives age 150, which is Fresh; now 300 gives 200, which is
        /// Stale.
        /// </summary>
        public static GatherChestConfidence ConfidenceOf(double observedAt, double now)
        {
            if (!StorageBudget.Finite(observedAt) || !StorageBudget.Finite(now) || observedAt < 0 || now < observedAt) return GatherChestConfidence.Unknown;
            return now - observedAt <= 180 ? GatherChestConfidence.Fresh : GatherChestConfidence.Stale;
        }
    }

    public sealed class GatherStock
    {
        public long Carry { get; }
        public long InChests { get; }
        public int ChestsCounted { get; }
        public int ChestsUnknown { get; }
        public long Total { get; }
        public bool HasUnknown => ChestsUnknown > 0;
        /// <summary>
        /// Count passes carry and chest totals that are each at most Ceiling, so their sum cannot
        /// overflow before Total is capped.
        /// </summary>
        internal GatherStock(long carry, long chests, int counted, int unknown)
        {
            Carry = carry;
            InChests = chests;
            ChestsCounted = counted;
            ChestsUnknown = unknown;
            Total = Math.Min(GatherLimitCount.Ceiling, carry + chests);
        }
    }

    public static class GatherLimitCount
    {
        public const long Ceiling = 1000000000L;
        public const float DefaultHomeTripRange = 60f;
        public const float MinimumHomeTripRange = 10f;
        public const float MaximumHomeTripRange = 200f;

        /// <summary>
        /// Makes one sample per snapshot, summing the counts of every listed prefab, so passing
        /// PrefabsOf("Wood") tallies all wood prefabs in each chest. Distance is measured on the
        /// X–Z plane from the base. It is NaN when the chest point is not finite or a base
        /// coordinate is NaN, and Count then treats that chest as unknown.
        /// </summary>
        public static List<GatherChestSample> FromStorage(StorageBook book, IReadOnlyList<string> prefabs, double now, float baseX, float baseZ)
        {
            List<GatherChestSample> samples = new List<GatherChestSample>();
            if (book is null || prefabs is null) return samples;
            foreach (StorageSnapshot snapshot in book.Snapshots)
            {
                long units = 0;
                foreach (string prefab in prefabs) units += snapshot.Count(prefab);
                HaulPoint location = snapshot.Grant.Point;
                float distance = location.Finite && !float.IsNaN(baseX) && !float.IsNaN(baseZ)
                    ? (float)Math.Sqrt((double)(location.X - baseX) * (location.X - baseX) + (double)(location.Z - baseZ) * (location.Z - baseZ))
                    : float.NaN;
                GatherChestConfidence confidence = snapshot.Confidence(now) == StorageConfidence.Fresh ? GatherChestConfidence.Fresh
                    : snapshot.Confidence(now) == StorageConfidence.Stale ? GatherChestConfidence.Stale : GatherChestConfidence.Unknown;
                // Unit totals above int.MaxValue are clamped to fit the sample.
                samples.Add(new GatherChestSample(snapshot.Grant.Key, (int)Math.Min(int.MaxValue, units), confidence, distance));
            }
            return samples;
        }

        public static float ClampRange(float range)
        {
            // Non-finite ranges fall back to 60; other values are clamped to 10..200, so 5 becomes
            // 10 and 500 becomes 200.
            if (float.IsNaN(range) || float.IsInfinity(range)) return DefaultHomeTripRange;
            return Math.Max(MinimumHomeTripRange, Math.Min(MaximumHomeTripRange, range));
        }

        /// <summary>
        /// Example with range 60: chest A at distance 20 holding 30 Fresh units, a second sample
        /// keyed A, chest B with NaN distance, and chest C at 80 give InChests 30, ChestsCounted 1
        /// and ChestsUnknown 1. The second A is a duplicate and C is out of range.
        /// </summary>
        public static GatherStock Count(long carry, IReadOnlyList<GatherChestSample> chests, float homeTripRange)
        {
            float limit = ClampRange(homeTripRange);
            long carried = Math.Max(0L, Math.Min(Ceiling, carry));
            long inChests = 0;
            int counted = 0;
            int unknown = 0;
            HashSet<string> identities = new HashSet<string>(StringComparer.Ordinal);
            if (chests is not null)
                foreach (GatherChestSample sample in chests)
                {
                    bool finite = !float.IsNaN(sample.DistanceToBase) && !float.IsInfinity(sample.DistanceToBase);
                    // Out-of-range chests are dropped before the duplicate check, so they are not
                    // counted and do not claim a key that a later in-range sample with the same
                    // key would use.
                    if (finite && (sample.DistanceToBase < 0f || sample.DistanceToBase > limit)) continue;
                    // The first in-range sample for a key wins; samples with an empty key are
                    // never treated as duplicates.
                    if (sample.Key.Length > 0 && !identities.Add(sample.Key)) continue;
                    // A non-finite distance, a reading that is not Fresh, or negative units make
                    // the chest unknown, and its units are left out of InChests.
                    if (!finite || sample.Confidence != GatherChestConfidence.Fresh || sample.Units < 0) unknown++;
                    else
                    {
                        inChests = Math.Min(Ceiling, inChests + sample.Units);
                        counted++;
                    }
                }
            return new GatherStock(carried, inChests, counted, unknown);
        }
    }

    public readonly struct GatherLimitDecision
    {
        public readonly GatherLimitVerdict Verdict;
        public readonly string Key;
        public readonly int Limit;
        public readonly long Stock;
        public readonly long Remaining;
        public readonly int ChestsUnknown;
        public GatherLimitDecision(GatherLimitVerdict verdict, string key, int limit, long stock, long remaining, int chestsUnknown)
        {
            Verdict = verdict;
            Key = key;
            Limit = limit;
            Stock = stock;
            Remaining = remaining;
            ChestsUnknown = chestsUnknown;
        }

        /// <summary>
        /// Every verdict except AtLimit allows gathering, including ExplicitOrder and Unlimited.
        /// </summary>
        public bool MayGather => Verdict != GatherLimitVerdict.AtLimit;
    }

    public static class GatherLimitRules
    {
        /// <summary>
        /// Table and stock are dereferenced, so neither may be null. Example: a limit of 500 with
        /// Total 480 gives Gather with 20 remaining; Total 520 gives AtLimit with 0 remaining.
        /// </summary>
        public static GatherLimitDecision Decide(GatherLimitTable table, string prefab, GatherStock stock, bool explicitQuantity)
        {
            // An explicit quantity bypasses the table, and Remaining is long.MaxValue so that
            // AllowedUnits passes the request through.
            if (explicitQuantity)
                return new GatherLimitDecision(GatherLimitVerdict.ExplicitOrder, "", 0, stock.Total, long.MaxValue, stock.ChestsUnknown);
            string key = table.KeyFor(prefab);
            int limit = table.LimitOf(prefab);
            // A limit of 0, including the case where no entry matches, means no limit.
            if (limit <= 0) return new GatherLimitDecision(GatherLimitVerdict.Unlimited, key, 0, stock.Total, long.MaxValue, stock.ChestsUnknown);
            long remaining = limit - stock.Total;
            return remaining <= 0
                ? new GatherLimitDecision(GatherLimitVerdict.AtLimit, key, limit, stock.Total, 0, stock.ChestsUnknown)
                : new GatherLimitDecision(GatherLimitVerdict.Gather, key, limit, stock.Total, remaining, stock.ChestsUnknown);
        }

        public static int AllowedUnits(in GatherLimitDecision decision, int requested)
        {
            if (requested < 0) return 0;
            if (!decision.MayGather) return 0;
            // Example: 20 remaining and 50 requested allows 20; an Unlimited decision allows all
            // 50.
            return (int)Math.Min((long)requested, decision.Remaining);
        }

        /// <summary>
        /// Sums the positive counts of prefabs that CountsFor the key. Example: {Wood:10,
        /// FineWood:5, Stone:3} gives 15 for "Wood" and 5 for "FineWood"; null input gives 0.
        /// </summary>
        public static long CountCategory(string key, IReadOnlyDictionary<string, int> unitsByPrefab)
        {
            long total = 0;
            if (unitsByPrefab is null) return 0;
            foreach (KeyValuePair<string, int> item in unitsByPrefab)
                if (item.Value > 0 && GatherLimitItems.CountsFor(key, item.Key))
                    total = Math.Min(GatherLimitCount.Ceiling, total + item.Value);
            return total;
        }
    }

    /// <summary>
    /// Tracks one gather task at a time. A new task id resets timing and speech state, while
    /// Entries and Checks keep counting across tasks.
    /// </summary>
    public sealed class GatherLimitHold
    {
        public const double RecheckSeconds = 20;
        public const double GatherCheckSeconds = 2;
        public const double ResaySeconds = 600;
        public const double NearCheckSeconds = 0.25;
        public const long NearMargin = 8;
        private long task;
        /// <summary>
        /// Starts at negative infinity so the first ShouldCheck of a task is due.
        /// </summary>
        private double nextCheck = double.NegativeInfinity;
        private double lastSaid = double.NegativeInfinity;
        private bool near;
        private long lastCarry = -1;
        public bool Holding { get; private set; }
        public int Entries { get; private set; }
        public int Checks { get; private set; }

        public void Reset()
        {
            nextCheck = double.NegativeInfinity;
            lastSaid = double.NegativeInfinity;
            task = 0;
            Holding = false;
            lastCarry = -1;
            near = false;
        }

        public bool ShouldCheck(long taskId, double now, long carriedNow = -1)
        {
            if (taskId != task) { Reset(); task = taskId; }
            if (now >= nextCheck) return true;
            // Between scheduled checks, an early check is requested only when the task is near its
            // limit and not held, and the caller supplies a carried count that differs from the
            // one last observed.
            return near && !Holding && carriedNow >= 0 && carriedNow != lastCarry;
        }

        public GatherHoldStep Observe(long taskId, in GatherLimitDecision decision, double now, long carriedNow = -1)
        {
            if (taskId != task) { Reset(); task = taskId; }
            Checks++;
            lastCarry = carriedNow;
            // Near means a Gather verdict within 8 units of its limit, for example limit 500 with
            // stock 495.
            near = decision.Verdict == GatherLimitVerdict.Gather && decision.Limit > 0 &&
                decision.Limit - decision.Stock <= NearMargin;
            if (decision.Verdict != GatherLimitVerdict.AtLimit)
            {
                Holding = false;
                // Unlimited and explicit decisions carry Limit 0 and fall to the 2-second pace;
                // within the margin the pace is 0.25 seconds.
                nextCheck = now + (decision.Limit > 0 && decision.Limit - decision.Stock <= NearMargin ? NearCheckSeconds : GatherCheckSeconds);
                return GatherHoldStep.Continue;
            }
            // While held, the check slows to every 20 seconds; Entries rises once per hold, not
            // once per check.
            nextCheck = now + RecheckSeconds;
            if (!Holding)
            {
                Holding = true;
                Entries++;
            }
            // Speaks on the first hold of a task and then at most every 600 seconds. lastSaid
            // survives leaving the hold, so re-entering a hold within 600 seconds stays quiet.
            if (now - lastSaid >= ResaySeconds || double.IsNegativeInfinity(lastSaid))
            {
                lastSaid = now;
                return GatherHoldStep.HoldAndSpeak;
            }
            return GatherHoldStep.HoldQuiet;
        }
    }
}
