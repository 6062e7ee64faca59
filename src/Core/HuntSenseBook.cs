/*
 * Chooses which sensed creature to pursue by path cost. It caches path results per creature id and
 * rests ids whose path failed. TryChoose admits sightings through HuntRules.Admit, skipping
 * resting ids, and orders them by distance. It then costs them nearest first through TryCost,
 * which either reads the cache or calls the caller's pathCost within per-call allowances. The book
 * holds at most 256 ids, and Prune drops expired ones to make room. Queries and NoWay accumulate
 * across calls until Clear, while Admissible is rewritten by each TryChoose.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class HuntSenseBook
    {
        private const int MaximumEntries = 256;
        /// <summary>
        /// Known, Cost and At form a cached path reading. RestUntil holds the id out of choosing.
        /// Failures counts consecutive failed paths and is reset to 0 by a success.
        /// </summary>
        struct Entry { public bool Known; public float Cost; public double At, RestUntil; public int Failures; }
        struct Candidate { public HuntSighting Sighting; public HuntRiskClass Risk; }
        readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>(32);

        /// <summary>Admissible sightings, sorted by ascending distance.</summary>
        readonly List<HuntSenseBook.Candidate> candidates = new List<HuntSenseBook.Candidate>(32);

        public int Queries { get; private set; }
        public int NoWay { get; private set; }
        public int Admissible { get; private set; }

        public void Clear() {
            entries.Clear();
            candidates.Clear();
            Queries = NoWay = Admissible = 0;
        }

        public bool IsResting(int id, double now) {
            return entries.TryGetValue(id, out Entry entry) && entry.RestUntil > now;
        }

        /// <summary>Clears a rest so the target may be probed again.</summary>
        public void Wake(int id) {
            if (entries.TryGetValue(id, out Entry entry) && entry.RestUntil > double.NegativeInfinity) {
                entry.RestUntil = double.NegativeInfinity;
                // Clearing Known also discards any cached cost, so the next TryChoose queries the
                // path afresh.
                entry.Known = false;
                entries[id] = entry;
            }
        }

        /// <summary>Keeps a target out of <see cref="TryChoose"/> for the given time.</summary>
        public void Rest(int id, double now, float seconds) {
            // Id 0 and a non-positive hold are never stored.
            if (id == 0 || float.IsNaN(seconds) || seconds <= 0) return;
            // Existing ids are always updated; only a new id needs room.
            if (!entries.TryGetValue(id, out Entry entry) && entries.Count >= MaximumEntries) {
                // New ids only: make room by dropping expired entries.
                Prune(now, 0f);
                if (entries.Count >= MaximumEntries) return;
            }
            entry.Known = false;
            // A shorter hold never shortens a longer rest already set.
            entry.RestUntil = Math.Max(entry.RestUntil, now + seconds);
            entries[id] = entry;
        }

        /// <summary>Drops entries whose rest has expired and whose reading is older than the TTL.</summary>
        void Prune(double now, float ttl) {
            List<int> dead = null;
            foreach (KeyValuePair<int, Entry> item in entries)
                if (item.Value.RestUntil <= now && now - item.Value.At > ttl)
                    (dead ?? (dead = new List<int>())).Add(item.Key);
            if (dead != null) foreach (int id in dead) entries.Remove(id);
            // If expired entries were not enough, every entry is dropped, cached costs and rests
            // included.
            if (entries.Count >= MaximumEntries) entries.Clear();
        }

        public bool TryChoose(IReadOnlyList<HuntSighting> sensed, in HuntSelf self, string subject,
            HuntPolicy policy, in HuntLimits limits, ISet<int> blacklist, Func<CampaignPoint, float> pathCost,
            double now, int currentId, out HuntSighting best, out float bestCost, out HuntRiskClass risk) {
            best = default(HuntSighting);
            bestCost = float.PositiveInfinity;
            risk = HuntRiskClass.Harmless;
            candidates.Clear();
            // Pruning by the path TTL runs only once more than 128 ids are held.
            if (entries.Count > 128) Prune(now, policy.SensePathTtlSeconds);

            for (int i = 0; i < sensed.Count; i++) {
                HuntSighting sighting = sensed[i];
                if (IsResting(sighting.Id, now)) continue;
                HuntVerdict verdict = HuntRules.Admit(in sighting, in self, subject, policy, in limits, blacklist, 0, true);
                if (!verdict.Accepted) continue;
                int position = candidates.Count;
                while (position > 0 && candidates[position - 1].Sighting.Distance > sighting.Distance) position--;
                candidates.Insert(position, new Candidate { Sighting = sighting, Risk = verdict.Risk });
            }
            Admissible = candidates.Count;

            // Per-call allowance of path checks; the current target is always checked.
            int probes = 0, fresh = 0;
            float best1 = float.PositiveInfinity;
            for (int i = 0; i < candidates.Count; i++) {
                Candidate candidate = candidates[i];
                // Id 0 means no current target.
                bool heldOrdered = candidate.Sighting.Id == currentId && currentId != 0;
                // Only successful costings count toward SensePathChecks. Once that limit is
                // reached, only the current target is still costed.
                if (probes >= policy.SensePathChecks && !heldOrdered) continue;
                // The current target keeps a margin; others need a strictly better score.
                float margin = heldOrdered ? policy.SenseKeepMeters : 0f;
                // TryCost never returns less than the straight-line distance. So once distance
                // minus margin reaches the best score, this candidate cannot win and is skipped
                // without a query.
                if (probes > 0 && candidate.Sighting.Distance - margin >= best1) continue;
                if (!TryCost(in candidate.Sighting, pathCost, now, policy, ref fresh, out float cost)) continue;
                probes++;
                // Example with a keep margin of 10: the current target costing 40 scores 30 and
                // holds against another costing 35.
                float score = cost - margin;
                if (score < best1) { best1 = score; best = candidate.Sighting; bestCost = cost; risk = candidate.Risk; }
            }
            return !float.IsPositiveInfinity(best1);
        }

        bool TryCost(in HuntSighting s, Func<CampaignPoint, float> pathCost,
            double now, HuntPolicy policy, ref int fresh, out float cost) {
            cost = 0;
            entries.TryGetValue(s.Id, out Entry e);
            // A cached cost within the TTL spends no query and does not count toward fresh.
            if (e.Known && now - e.At <= policy.SensePathTtlSeconds) { cost = e.Cost; return true; } // cache across ticks: free
            // Once the call's new-query allowance is used, the candidate is only skipped for this
            // call and is not rested.
            if (fresh >= policy.SensePathQueries) return false;
            fresh++;
            Queries++;
            float result;
            try { result = pathCost(s.Point); } catch (Exception) { result = float.NaN; }
            // A NaN result or a throwing pathCost is not counted as a failure. A negative,
            // over-long or infinite result is.
            if (!float.IsNaN(result) && (result < 0 ||
                result > policy.SenseMaxPathMeters || float.IsPositiveInfinity(result))) {
                // A too-long path is a failure: count it and rest the target.
                NoWay++;
                e.Known = false;
                e.Failures++;
                e.At = now;
                // The first two consecutive failures rest for SenseRetrySeconds; the third and
                // later rest for SenseRestSeconds.
                e.RestUntil = now + (e.Failures >= 3 ? policy.SenseRestSeconds : policy.SenseRetrySeconds);
                Store(s.Id, e, now);
                return false;
            }
            // Example: a path cost of 30 for a sighting 42 away is stored as 42. A NaN result
            // falls back to the distance.
            cost = float.IsNaN(result) ? s.Distance : Math.Max(result, s.Distance);
            // A success clears the failure count and any rest.
            e = new Entry { Known = true, Cost = cost, At = now, RestUntil = double.NegativeInfinity, Failures = 0 };
            Store(s.Id, e, now);
            return true;
        }

        void Store(int id, Entry e, double now) {
            // Same room rule as Rest: an existing id is always updated, but a new id is dropped
            // while the book stays full.
            if (!entries.ContainsKey(id) && entries.Count >= MaximumEntries) {
                // Full: make room for a new id by pruning expired entries.
                Prune(now, 0f);
                if (entries.Count >= MaximumEntries) return;
            }
            entries[id] = e;
        }
    }
}
