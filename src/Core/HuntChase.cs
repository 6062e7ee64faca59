/*
 * Tracks one chase at a time and a short memory of recent sightings, both tuned by a HuntPolicy
 * passed on each call. A caller starts a chase with Begin and feeds Update every tick with the
 * prey's distance and visibility. It may call Hold when other evidence places the prey. Update
 * ends the chase when it runs out of time, strays too far from its start point, loses sight of the
 * prey, or closes in too slowly. HuntSightMemory keeps sightings keyed by Id, evicts the oldest
 * when full and ages entries out in Prune. It answers nearest-unseen and most-recent lookups.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Positive chase state and stale perception cleanup.</summary>
    public sealed class HuntChase
    {
        /// <summary>
        /// Game time of Begin; the time budget in Update is measured from here.
        /// </summary>
        double start;
        /// <summary>
        /// Last time the prey was visible or confirmed by Hold; the lost-sight grace counts from
        /// here.
        /// </summary>
        double lastSeen;
        // Start of the current closing-rate window.
        double windowStart;
        /// <summary>
        /// The distance leash in Update is measured from this point, not from any base.
        /// </summary>
        CampaignPoint origin;
        /// <summary>
        /// Prey distance at windowStart, compared with the current distance to get a closing speed.
        /// </summary>
        float windowDistance;
        /// <summary>
        /// Extra meters added to MaxChaseMeters for this chase only.
        /// </summary>
        float allowance;

        public int TargetId { get; private set; }

        /// <summary>
        /// Id 0 means no chase, so Begin with target 0 leaves the chase inactive.
        /// </summary>
        public bool Active => TargetId != 0;

        /// <summary>Game seconds since the chase began; 0 when none is active.</summary>
        public double Elapsed(double now) => Active ? System.Math.Max(0d, now - start) : 0d;

        public void Begin(int targetId, double now, CampaignPoint originPoint, float distance, float extraMeters = 0)
        {
            TargetId = targetId;
            start = lastSeen = windowStart = now;
            origin = originPoint;
            windowDistance = distance;
            // NaN or negative extras become 0 and large ones stop at 300, so 450 gives 300.
            allowance = float.IsNaN(extraMeters) || extraMeters < 0 ? 0 : System.Math.Min(300f, extraMeters);
        }

        /// <summary>
        /// Only the id is cleared; the other fields stay stale until the next Begin overwrites
        /// them.
        /// </summary>
        public void End() => TargetId = 0;

        /// <summary>
        /// External evidence of the prey's whereabouts counts as a sighting, and the
        /// closing-rate window restarts.
        /// </summary>
        public void Hold(double now, float distance)
        {
            if (!Active) return;
            lastSeen = now;
            windowStart = now;
            windowDistance = distance;
        }

        public HuntChaseVerdict Update(double now, float distance, bool visible, CampaignPoint self, HuntPolicy policy, bool engaged, float engageDistance = 0, bool shooting = false)
        {
            if (!Active) return HuntChaseVerdict.Continue;
            // Refreshed before the checks below, so a visible target is never abandoned as lost.
            if (visible) lastSeen = now;

            // While shooting, the chase gets the longer of the two time budgets.
            if (now - start > (shooting ? System.Math.Max(policy.MaxChaseSeconds, policy.MaxShootingSeconds) : policy.MaxChaseSeconds))
                return HuntChaseVerdict.AbandonTime;
            // Skipped when either point is unknown. With the defaults and no allowance the leash
            // is 50 m from the origin.
            if (origin.Known && self.Known && origin.DistanceTo(self) > policy.MaxChaseMeters + allowance)
                return HuntChaseVerdict.AbandonDistance;
            if (!visible && now - lastSeen > policy.LostGraceSeconds)
                return HuntChaseVerdict.AbandonLost;

            // An explicit engage distance above 0 overrides the policy one; the closing-rate test
            // applies only to an unengaged, visible target still out of range.
            if (!engaged && visible && distance > (engageDistance > 0 ? engageDistance : policy.EngageDistance))
            {
                // Too early to judge: return without resetting the window so it keeps
                // accumulating.
                if (now - windowStart < policy.ClosingWindowSeconds)
                    return HuntChaseVerdict.Continue;
                // Closing speed over the window. With the defaults, 30 m down to 28 m after 9 s is
                // about 0.22, below 0.25, so the chase is outpaced. The 0.01 floor keeps the
                // divisor positive.
                if ((windowDistance - distance) / System.Math.Max(0.01f, (float)(now - windowStart)) < policy.MinClosingSpeed)
                    return HuntChaseVerdict.AbandonOutpaced;
            }

            // Restart the window once it has been judged, or whenever the target is not
            // an unengaged, visible one beyond engage range.
            windowStart = now;
            windowDistance = distance;

            return HuntChaseVerdict.Continue;
        }
    }

    /// <summary>
    /// Short-lived memory of recently sighted game.
    /// </summary>
    public sealed class HuntSightMemory
    {
        struct Entry
        {
            public HuntSighting Sighting;
            public double At;
        }

        readonly System.Collections.Generic.List<Entry> entries = new();

        public int Count => entries.Count;

        public void Clear() => entries.Clear();

        public void Remember(in HuntSighting s, double now, HuntPolicy policy)
        {
            if (!s.Valid || s.Dead || s.IsPlayer || s.Tamed) return;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Sighting.Id != s.Id) continue;
                // A repeat Id replaces the entry in place and refreshes its time instead of adding
                // a duplicate.
                entries[i] = new Entry { Sighting = s, At = now };
                return;
            }

            // When full, the entry with the smallest At is evicted; on ties the lowest index goes.
            if (entries.Count >= policy.MaxSightMemory)
            {
                int oldest = 0;
                for (int i = 1; i < entries.Count; i++)
                    if (entries[i].At < entries[oldest].At) oldest = i;

                entries.RemoveAt(oldest);
            }

            entries.Add(new Entry { Sighting = s, At = now });
        }

        public void Forget(int id)
        {
            // Walks backwards so RemoveAt does not skip the element after a removed one.
            for (int i = entries.Count - 1; i >= 0; i--)
                if (entries[i].Sighting.Id == id) entries.RemoveAt(i);
        }

        public void Prune(double now, HuntPolicy policy)
        {
            // Strict comparison: an entry exactly SightMemorySeconds old survives this pass.
            for (int i = entries.Count - 1; i >= 0; i--)
                if (now - entries[i].At > policy.SightMemorySeconds) entries.RemoveAt(i);
        }

        /// <summary>
        /// Nearest wanted animal that is remembered but not currently seen, so a visible
        /// creature is never displaced by its own stale entry.
        /// </summary>
        public bool TryNearest(CampaignPoint from, string subject, System.Collections.Generic.ICollection<int> visibleIds, System.Collections.Generic.ISet<int> blacklist, out HuntSighting remembered, out double age, double now)
        {
            remembered = default;
            age = 0;
            float nearest = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                // Ids the caller can see now are skipped, as are blacklisted ones; a null
                // blacklist filters nothing.
                if (visibleIds.Contains(entry.Sighting.Id)) continue;
                if (blacklist != null && blacklist.Contains(entry.Sighting.Id)) continue;
                if (!HuntRules.WantedBy(entry.Sighting, subject)) continue;
                float distance = from.DistanceTo(entry.Sighting.Point);
                // Strict test: on equal distance the earlier entry stays.
                if (distance >= nearest) continue;
                nearest = distance; remembered = entry.Sighting; age = now - entry.At; found = true;
            }

            return found;
        }

        /// <summary>
        /// The most recently sighted wanted animal.
        /// </summary>
        public bool TryLast(string subject, out HuntSighting last)
        {
            last = default;
            double newest = double.NegativeInfinity;
            bool found = false;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                // Only a strictly newer time replaces the pick, so ties keep the earlier entry.
                if (!HuntRules.WantedBy(entry.Sighting, subject) || entries[i].At <= newest) continue;
                newest = entries[i].At; last = entries[i].Sighting; found = true;
            }

            return found;
        }
    }
}
