using System;
using System.Collections.Generic;
using System.Globalization;

// Budgets for walking up to a building target. A target that cannot be
// reached is given up on for a while, so everything else keeps working.
// Everything here is pure.
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class WorkApproachBudget
    {
        public const double UnreachableBaseSeconds = 60.0;     // first unreachable backoff
        public const double UnreachableCapSeconds = 600.0;     // the longest single backoff
        public const double InUseSeconds = 10.0;               // another worker holds that place
        public const double ForgetAfterSeconds = 30.0 * 60.0;  // forgotten with its result
        public const int    MaximumTargets = 64;               // entry cap
        public const double StandCacheSeconds = 300.0;         // around a reached stand
        public const double NoStandCacheSeconds = 10.0;        // around an empty answer

        public const double DefaultStallSeconds = 7.0;         // no progress before a detour
        public const double MinimumStallSeconds = 3.0;
        public const double MaximumStallSeconds = 30.0;

        public const double SidestepSeconds = 2.0;             // one detour leg, never re-armed
        public const double MaximumGapSeconds = 2.0;           // longest frame wait folded in
        public const double SessionExpirySeconds = 30.0;       // no update for this long -> new approach
        public const double ArrivedGraceSeconds = 4.0;         // close but never quite "arrived"
        public const float ProgressMeters = 0.5f;              // closer than this counts as progress
        public const float ArrivedSlackMeters = 0.35f;         // where "close enough" ends
        public const float SidestepMeters = 1.6f;
        public const int PathBudget = 6;

        /// <summary>
        /// A NaN or infinite value falls back to 7 s. Anything else is kept within 3 to 30 s, so 1
        /// becomes 3 and 45 becomes 30.
        /// </summary>
        public static double ClampStall(double seconds)
            => double.IsNaN(seconds) || double.IsInfinity(seconds)
                ? DefaultStallSeconds
                : Math.Max(MinimumStallSeconds, Math.Min(MaximumStallSeconds, seconds));

        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Which container, forge or furnace a giving-up is about. A building destroyed
    // and rebuilt at the same place cannot inherit the old one's countdown,
    // because the two never collide under one key.
    public readonly struct WorkTargetKey : IEquatable<WorkTargetKey>
    {
        public long User { get; }
        public uint Id { get; }

        public WorkTargetKey(long user, uint id) { User = user; Id = id; }

        public bool IsValid => User != 0L || Id != 0u;

        public bool Equals(WorkTargetKey other) => User == other.User && Id == other.Id;
        public override bool Equals(object? obj) => obj is WorkTargetKey k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(User, Id);
        public override string ToString()
            => User.ToString(CultureInfo.InvariantCulture) + ":" + Id.ToString(CultureInfo.InvariantCulture);
    }

    // How long each remembered building target stays out of play. Until-based
    // rather than a mutable counter.
    public sealed class WorkTargetBackoff
    {
        private const double ClockBackSlackSeconds = 1.0;

        private struct Entry { internal double Until, SetAt; internal int Failures; }
        private readonly Dictionary<WorkTargetKey, Entry> entries = new Dictionary<WorkTargetKey, Entry>();

        public int Count => entries.Count;

        public int Failures(WorkTargetKey key)
            => entries.TryGetValue(key, out Entry e) ? e.Failures : 0;

        // 60 s, double per earlier unreachable attempt, capped at 10 min. Backing
        // off stops a follower from walking to the same blocked corner once a
        // second while the owner watches.
        public static double UnreachableSeconds(int failures)
        {
            // Failure counts 1, 2, 3 and 4 give 60, 120, 240 and 480 s. A count of 5 or more stays
            // at 600 s, and the loop stops doubling once it reaches the cap.
            if (failures < 1) return 0.0;
            double s = WorkApproachBudget.UnreachableBaseSeconds;
            for (int i = 1; i < failures && s < WorkApproachBudget.UnreachableCapSeconds; i++) s *= 2.0;
            return Math.Min(s, WorkApproachBudget.UnreachableCapSeconds);
        }

        public bool Skipped(WorkTargetKey key, double now) => RemainingSeconds(key, now) > 0.0;

        public double RemainingSeconds(WorkTargetKey key, double now)
        {
            if (!WorkApproachBudget.Finite(now) || !entries.TryGetValue(key, out Entry e)) return 0.0;
            // The one-second slack tolerates small clock jitter. A larger jump backwards drops the
            // entry, so the target becomes playable at once instead of being held far into the
            // future.
            if (now < e.SetAt - ClockBackSlackSeconds)
            {
                // Because of this removal, reading Skipped or RemainingSeconds can change Count.
                entries.Remove(key);  // the clock moved back
                return 0.0;
            }
            return e.Until > now ? e.Until - now : 0.0;
        }

        // The target could not be stood near. Doubles per earlier such verdict,
        // so retrying stays mildly polite.
        public double Unreachable(WorkTargetKey key, double now)
        {
            // An invalid key or a non-finite clock records nothing and returns 0.
            if (!key.IsValid || !WorkApproachBudget.Finite(now)) return 0.0;
            entries.TryGetValue(key, out Entry prior);
            // An entry stamped in the future, or one that ended more than 30 min ago, is treated
            // as absent, so the count restarts and the backoff is 60 s again.
            if (prior.SetAt > now + ClockBackSlackSeconds
                || prior.Until + WorkApproachBudget.ForgetAfterSeconds < now)
                prior = default;
            // Capping the count keeps it from growing without bound. The backoff has already
            // reached its 600 s ceiling by the fifth failure.
            int failures = Math.Min(prior.Failures + 1, 30);
            double seconds = UnreachableSeconds(failures);
            // Max never shortens an existing deadline. The returned seconds can therefore be less
            // than what actually remains.
            Store(key, new Entry { Until = Math.Max(prior.Until, now + seconds), SetAt = now, Failures = failures }, now);
            return seconds;
        }

        // Another follower holds the only place near that target. Busy facts
        // are intentionally ephemeral, so this never doubles.
        public double InUse(WorkTargetKey key, double now)
        {
            if (!key.IsValid || !WorkApproachBudget.Finite(now)) return 0.0;
            entries.TryGetValue(key, out Entry prior);
            // The failure count carries over unchanged, so a later Unreachable still doubles from
            // the earlier verdicts. Unlike Unreachable, an old entry here is not discarded by age.
            if (prior.SetAt > now + ClockBackSlackSeconds) prior = default;
            Store(key, new Entry
            {
                Until = Math.Max(prior.Until, now + WorkApproachBudget.InUseSeconds),
                SetAt = now,
                Failures = prior.Failures
            }, now);
            return WorkApproachBudget.InUseSeconds;
        }

        // It worked: nothing to hold against it any more.
        public void Succeeded(WorkTargetKey key) => entries.Remove(key);

        public void Clear() => entries.Clear();

        private void Store(WorkTargetKey key, Entry entry, double now)
        {
            // Eviction happens only when the table holds 64 entries and the key is new. Updating a
            // stored key never evicts.
            if (entries.Count >= WorkApproachBudget.MaximumTargets && !entries.ContainsKey(key)) Evict(now);
            entries[key] = entry;
        }

        // Expired entries go first; failing that, the one that would have
        // cleared earliest anyway.
        private void Evict(double now)
        {
            var victim = default(WorkTargetKey);
            var best = double.PositiveInfinity;
            bool picked = false;
            foreach (var kv in entries)
            {
                // The first entry found that ended more than 30 min ago wins at once. Otherwise
                // the entry with the earliest Until is removed.
                if (kv.Value.Until + WorkApproachBudget.ForgetAfterSeconds < now) { victim = kv.Key; picked = true; break; }
                if (kv.Value.Until < best) { best = kv.Value.Until; victim = kv.Key; picked = true; }
            }
            if (picked) entries.Remove(victim);
        }
    }
}
