/*
 * Keeps, for one world, a list of remembered resource sources and a list of probe records, and
 * updates them from sightings, harvest results, reach failures, harm events and area scans.
 * Observe merges each sighting into a matching source, found by object identity or by the nearest
 * position within a cluster radius, or it adds a new source and then evicts the most expendable
 * ones to stay under the per-resource and total caps. A real change bumps MaterialVersion, while a
 * refresh that only touches time or confidence bumps TouchVersion. TryRestore rebuilds a memory
 * from saved lists after checking them against the same limits.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Bounded per-world memory of resource sources and of places already searched.</summary>
    public sealed class ResourceSourceMemory
    {
        /// <summary>
        /// At most 40 sources per resource and 192 in all, enforced by eviction only when Observe
        /// adds a source; at most 32 probes, with the oldest replaced.
        /// </summary>
        const int MaxPerResource = 40;
        const int MaxSources = 192;
        const int MaxProbes = 32;
        const int MaxToolTier = 16;
        /// <summary>
        /// Every source of any resource within 40 units of a harm event gets its harm record
        /// raised.
        /// </summary>
        const float HarmRadius = 40f;
        /// <summary>
        /// An area scan only marks sources within 28 units of the companion's own position.
        /// </summary>
        const float ScanReach = 28f;

        /// <summary>
        /// Kept in insertion order; on ties the lookups return the earlier entry.
        /// </summary>
        readonly List<ResourceSource> sources = new();
        readonly List<SourceProbe> probes = new();

        public long WorldUid { get; }
        /// <summary>
        /// Counts every source removed by the caps and is carried through TryRestore.
        /// </summary>
        public long EvictedTotal { get; private set; }
        /// <summary>
        /// Both versions only ever increase. TryRestore does not set them, so a restored memory
        /// starts both at 0.
        /// </summary>
        public long MaterialVersion { get; private set; }
        public long TouchVersion { get; private set; }
        public IReadOnlyList<ResourceSource> Sources => sources;
        public IReadOnlyList<SourceProbe> Probes => probes;
        public int Count => sources.Count;
        /// <summary>
        /// Ids are never reused: Observe takes the current value and then increments it, so evicted
        /// ids do not come back. TryRestore requires every restored id to be below this value.
        /// </summary>
        public int NextId { get; private set; } = 1;

        public ResourceSourceMemory(long worldUid)
        {
            // A world uid of 0 is rejected here and again in TryRestore.
            if (worldUid == 0) throw new ArgumentException("Invalid world");
            WorldUid = worldUid;
        }

        /// <summary>
        /// Linear scan; returns null for ids that are unknown or have been evicted.
        /// </summary>
        public ResourceSource Find(int id)
        {
            foreach (var source in sources) if (source.Id == id) return source;
            return null;
        }

        /// <summary>
        /// Matches both halves of the identity on any source that has one. Unlike FindMatch, it
        /// does not compare the resource type.
        /// </summary>
        public ResourceSource FindByKey(HarvestSourceKey key)
        {
            if (!key.Valid) return null;
            foreach (var source in sources)
                if (source.HasObjectId && source.ObjectUser == key.User && source.ObjectId == key.Id) return source;
            return null;
        }

        public int CountOf(SourceResource resource)
        {
            int count = 0;
            foreach (var source in sources) if (source.Resource == resource) count++;
            return count;
        }

        /// <summary>
        /// Returns the closest source of the resource within the radius, boundary included. Because
        /// ties are skipped, the earlier source wins, and exhausted sources are not filtered out.
        /// </summary>
        public ResourceSource FindNearest(SourceResource resource, float x, float z, float radius)
        {
            ResourceSource best = null;
            float bestDistance = float.MaxValue;
            foreach (var source in sources)
            {
                if (source.Resource != resource) continue;
                float distance = ResourceSourceRules.Distance(source.X, source.Z, x, z);
                if (distance > radius || distance >= bestDistance) continue;
                best = source;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Rejects out-of-range input, including a sighting that claims Exhausted; only MarkAbsent
        /// and MarkEmpty set that state.
        /// </summary>
        public SourceChange Observe(SourceSighting sighting, long nowTicks, out ResourceSource source)
        {
            source = null;
            if (!ResourceSourceRules.ValidResource(sighting.Resource) ||
                !ResourceSourceRules.ValidPosition(sighting.X, sighting.Y, sighting.Z) || nowTicks < 0 ||
                sighting.Quantity < 1 || sighting.State == SourceState.Exhausted || (byte)sighting.State > 2 ||
                sighting.Knowledge is not (SourceKnowledge.SelfSeen or SourceKnowledge.Survey or SourceKnowledge.SharedByPlayer) ||
                sighting.Confidence > 100 || sighting.HasToolTier && sighting.ToolTier > MaxToolTier)
                return SourceChange.Rejected;

            // Quantity is capped to fit Valid. Confidence 0 takes the default for the knowledge
            // kind from ConfidenceFor, and a player-shared report is capped at 60, so a shared
            // report of 90 is stored as 60.
            int quantity = Math.Min(sighting.Quantity, 65535);
            byte confidence = sighting.Confidence == 0 ? ResourceSourceRules.ConfidenceFor(sighting.Knowledge, 0f) : sighting.Confidence;
            if (sighting.Knowledge == SourceKnowledge.SharedByPlayer) confidence = Math.Min(confidence, (byte)60);

            var match = FindMatch(sighting);
            if (match == null)
            {
                // Stops adding new sources once NextId reaches int.MaxValue, so NextId++ cannot
                // overflow.
                if (NextId >= int.MaxValue) return SourceChange.Rejected;
                source = new ResourceSource
                {
                    Id = NextId++,
                    Resource = sighting.Resource,
                    Knowledge = sighting.Knowledge,
                    State = sighting.State,
                    X = sighting.X,
                    Y = sighting.Y,
                    Z = sighting.Z,
                    Biome = sighting.Biome,
                    Confidence = confidence,
                    Quantity = quantity,
                    Observations = 1,
                    FirstSeenTicks = nowTicks,
                    LastSeenTicks = nowTicks,
                    ObjectUser = sighting.ObjectUser,
                    ObjectId = sighting.ObjectId,
                    RequiredToolTier = sighting.HasToolTier ? sighting.ToolTier : -1
                };
                // A source first seen depleted starts with one depletion mark, just as a later
                // depleted sighting would add one.
                if (sighting.State == SourceState.Depleted)
                {
                    source.DepletionMarks = 1;
                    source.LastDepletionTicks = nowTicks;
                }
                // The source is added before EnforceCaps and passed as keep, so the source
                // returned to the caller is never the one evicted. If its resource is already at
                // 40, the most expendable other source of that resource is removed.
                sources.Add(source);
                MaterialVersion++;
                EnforceCaps(source, nowTicks);
                return SourceChange.Added;
            }

            source = match;
            // A player's report never overrides a source the companion saw or surveyed itself. The
            // match is still returned through source, but nothing changes, not even LastSeenTicks.
            if (match.Knowledge != SourceKnowledge.SharedByPlayer && sighting.Knowledge == SourceKnowledge.SharedByPlayer)
                return SourceChange.Unchanged;

            // A source known only from a player is now seen first-hand, so its knowledge and
            // position are replaced and the result is Upgraded.
            bool upgraded = match.Knowledge == SourceKnowledge.SharedByPlayer && sighting.Knowledge != SourceKnowledge.SharedByPlayer;
            bool material = upgraded;
            if (upgraded)
            {
                match.Knowledge = sighting.Knowledge;
                match.X = sighting.X;
                match.Y = sighting.Y;
                match.Z = sighting.Z;
            }
            else if (!sighting.HasObjectId && !match.HasObjectId && match.Resource != SourceResource.Wood)
            {
                // A non-wood source that has no identity on either side follows the latest
                // sighting's position. A move of at least 1 unit counts as material; a smaller
                // move only counts as a touch.
                if (ResourceSourceRules.Distance(match.X, match.Z, sighting.X, sighting.Z) >= 1f) material = true;
                match.X = sighting.X;
                match.Y = sighting.Y;
                match.Z = sighting.Z;
            }
            // Survey replaces SelfSeen, never the reverse.
            if (sighting.Knowledge == SourceKnowledge.Survey && match.Knowledge == SourceKnowledge.SelfSeen)
                match.Knowledge = SourceKnowledge.Survey;
            // Once an object identity is learned it is kept; later sightings never clear or
            // replace it.
            if (sighting.HasObjectId && !match.HasObjectId)
            {
                match.ObjectUser = sighting.ObjectUser;
                match.ObjectId = sighting.ObjectId;
                material = true;
            }
            // A repeated depleted sighting only moves LastDepletionTicks forward. The mark count
            // rises once for each move into Depleted.
            if (sighting.State == SourceState.Depleted)
            {
                if (match.State != SourceState.Depleted)
                {
                    match.State = SourceState.Depleted;
                    match.DepletionMarks = Math.Min(65535, match.DepletionMarks + 1);
                    material = true;
                }
                match.LastDepletionTicks = Math.Max(match.LastDepletionTicks, nowTicks);
            }
            else if ((match.State == SourceState.Exhausted || match.State == SourceState.Depleted) && match.EmptyAttempts == 0)
            {
                // A non-depleted sighting revives a Depleted or Exhausted source only while
                // EmptyAttempts is 0. MarkAbsent resets that counter, so a source marked absent
                // can return, but one exhausted by four empty attempts stays exhausted until
                // NoteYield clears it.
                match.State = SourceState.Present;
                material = true;
            }
            // Biome 0 is treated as unknown and filled in by the first sighting that has a biome.
            if (match.Biome == 0 && sighting.Biome != 0)
            {
                match.Biome = sighting.Biome;
                material = true;
            }
            // A reported tool tier always overwrites the stored tier, whether it is higher or
            // lower.
            if (sighting.HasToolTier && match.RequiredToolTier != sighting.ToolTier)
            {
                match.RequiredToolTier = sighting.ToolTier;
                material = true;
            }
            // Only wood tracks quantity from sightings, and only when the sighting marks the
            // quantity as known.
            if (match.Resource == SourceResource.Wood && !sighting.QuantityUnknown && match.Quantity != quantity)
            {
                match.Quantity = quantity;
                material = true;
            }
            // Confidence is replaced by the latest value, even a lower one, and is not averaged.
            match.Confidence = confidence;
            match.LastSeenTicks = Math.Max(match.LastSeenTicks, nowTicks);
            if (match.Observations < 65535) match.Observations++;
            // A refresh that changed only confidence, time and the observation count bumps
            // TouchVersion alone.
            if (material) MaterialVersion++;
            else TouchVersion++;
            return upgraded ? SourceChange.Upgraded : SourceChange.Refreshed;
        }

        /// <summary>
        /// An exact identity match of the same resource wins first. Otherwise the nearest
        /// same-resource source within ClusterRadius is taken. An identified sighting skips sources
        /// that carry an identity, so two distinct objects never merge, but it can still merge into
        /// a source known only by position.
        /// </summary>
        ResourceSource FindMatch(SourceSighting sighting)
        {
            bool hasObjectId = sighting.HasObjectId;
            if (hasObjectId)
            {
                foreach (var source in sources)
                    if (source.Resource == sighting.Resource && source.ObjectUser == sighting.ObjectUser && source.ObjectId == sighting.ObjectId)
                        return source;
            }
            float radius = ResourceSourceRules.ClusterRadius(sighting.Resource);
            ResourceSource best = null;
            float bestDistance = float.MaxValue;
            foreach (var source in sources)
            {
                if (source.Resource != sighting.Resource) continue;
                if (hasObjectId && source.HasObjectId) continue;
                float distance = ResourceSourceRules.Distance(source.X, source.Z, sighting.X, sighting.Z);
                if (distance > radius || distance >= bestDistance) continue;
                best = source;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Sets Exhausted directly and clears EmptyAttempts, which lets Observe revive the source
        /// later. Returns false for an unknown id, a source that is already exhausted, or negative
        /// time.
        /// </summary>
        public bool MarkAbsent(int id, long nowTicks)
        {
            var source = Find(id);
            if (source == null || source.State == SourceState.Exhausted || nowTicks < 0) return false;
            source.State = SourceState.Exhausted;
            source.EmptyAttempts = 0;
            source.DepletionMarks = Math.Min(65535, source.DepletionMarks + 1);
            source.LastDepletionTicks = Math.Max(source.LastDepletionTicks, nowTicks);
            source.LastSeenTicks = Math.Max(source.LastSeenTicks, nowTicks);
            if (source.Observations < 65535) source.Observations++;
            MaterialVersion++;
            return true;
        }

        public bool NoteEmptyAttempt(int id, long nowTicks)
        {
            var source = Find(id);
            return source != null && MarkEmpty(source, nowTicks);
        }

        /// <summary>
        /// EmptyAttempts saturates at 255. Example: a Present source after one empty attempt stays
        /// Present; after two or three it is Depleted; at the fourth it becomes Exhausted. Each
        /// attempt also adds a depletion mark.
        /// </summary>
        bool MarkEmpty(ResourceSource source, long nowTicks)
        {
            if (source.State == SourceState.Exhausted || nowTicks < 0) return false;
            if (source.EmptyAttempts < 255) source.EmptyAttempts++;
            source.DepletionMarks = Math.Min(65535, source.DepletionMarks + 1);
            source.LastDepletionTicks = Math.Max(source.LastDepletionTicks, nowTicks);
            if (source.EmptyAttempts >= 4) source.State = SourceState.Exhausted;
            else if (source.EmptyAttempts >= 2) source.State = SourceState.Depleted;
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// A successful harvest clears empty attempts and reach failures and sets Present, even
        /// when the source was Exhausted.
        /// </summary>
        public bool NoteYield(int id, long nowTicks)
        {
            var source = Find(id);
            if (source == null || nowTicks < 0) return false;
            source.State = SourceState.Present;
            source.EmptyAttempts = 0;
            source.Reach = SourceReach.Reachable;
            source.ReachFailures = 0;
            source.LastReachTicks = Math.Max(source.LastReachTicks, nowTicks);
            if (source.Yields < 65535) source.Yields++;
            source.LastYieldTicks = Math.Max(source.LastYieldTicks, nowTicks);
            source.LastSeenTicks = Math.Max(source.LastSeenTicks, nowTicks);
            if (source.Observations < 65535) source.Observations++;
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// Unusable takes the empty-attempt path. Any other failure except None counts as a reach
        /// failure.
        /// </summary>
        public bool NoteFailure(int id, SourceFailure failure, long nowTicks)
        {
            if (failure == SourceFailure.None) return false;
            if (failure == SourceFailure.Unusable) return NoteEmptyAttempt(id, nowTicks);
            var source = Find(id);
            if (source == null || nowTicks < 0) return false;
            source.Reach = SourceReach.Unreachable;
            if (source.ReachFailures < 255) source.ReachFailures++;
            source.LastReachTicks = Math.Max(source.LastReachTicks, nowTicks);
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// Returns true for any known source with valid time; MaterialVersion is bumped only when
        /// reachability actually changes.
        /// </summary>
        public bool NoteReachable(int id, long nowTicks)
        {
            var source = Find(id);
            if (source == null || nowTicks < 0) return false;
            bool changed = source.Reach != SourceReach.Reachable || source.ReachFailures != 0;
            source.Reach = SourceReach.Reachable;
            source.ReachFailures = 0;
            source.LastReachTicks = Math.Max(source.LastReachTicks, nowTicks);
            if (changed) MaterialVersion++;
            else TouchVersion++;
            return true;
        }

        /// <summary>
        /// Damage is stored in tenths, rounded and capped at 65535, so 12.34 becomes 123. Each
        /// source of any resource within 40 units gets one more harm count and keeps the larger
        /// maximum. Returns how many sources were marked.
        /// </summary>
        public int NoteHarm(float x, float z, float damage, long nowTicks)
        {
            if (!ResourceSourceRules.IsFinite(x) || !ResourceSourceRules.IsFinite(z) || !ResourceSourceRules.IsFinite(damage) ||
                damage <= 0f || nowTicks < 0)
                return 0;
            int tenths = (int)Math.Min(65535d, Math.Round(damage * 10d));
            int marked = 0;
            foreach (var source in sources)
            {
                if (ResourceSourceRules.Distance(source.X, source.Z, x, z) > HarmRadius) continue;
                if (source.HarmCount < 255) source.HarmCount++;
                source.MaxHarmTenths = Math.Max(source.MaxHarmTenths, tenths);
                source.LastHarmTicks = Math.Max(source.LastHarmTicks, nowTicks);
                marked++;
            }
            if (marked > 0) MaterialVersion++;
            return marked;
        }

        /// <summary>
        /// Returns false when the tier already matches, so the caller can tell a no-op from a
        /// change.
        /// </summary>
        public bool NoteToolTier(int id, int tier)
        {
            var source = Find(id);
            if (source == null || tier < 0 || tier > MaxToolTier || source.RequiredToolTier == tier) return false;
            source.RequiredToolTier = tier;
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// Treats the scan as having found nothing. It marks an empty attempt on each non-exhausted
        /// source of the resource that lies inside the circle and within ScanReach of the
        /// companion. The scan is then recorded as a probe with coverage 50 and found 0. If
        /// RecordProbe rejects it, for example for a radius over 256, the marks stay anyway.
        /// </summary>
        public int NoteAreaScanned(SourceResource resource, float centerX, float centerZ, float radius, float npcX, float npcZ, long nowTicks)
        {
            if (!ResourceSourceRules.ValidResource(resource) || !ResourceSourceRules.IsFinite(centerX) || !ResourceSourceRules.IsFinite(centerZ) ||
                !ResourceSourceRules.IsFinite(radius) || radius <= 0f || nowTicks < 0)
                return 0;
            int marked = 0;
            foreach (var source in sources)
            {
                if (source.Resource != resource || source.State == SourceState.Exhausted) continue;
                if (ResourceSourceRules.Distance(source.X, source.Z, centerX, centerZ) > radius) continue;
                if (ResourceSourceRules.Distance(source.X, source.Z, npcX, npcZ) > ScanReach) continue;
                if (MarkEmpty(source, nowTicks)) marked++;
            }
            RecordProbe(resource, SourceProbeOrigin.HarvestScan, centerX, centerZ, radius, 50, 0, nowTicks);
            return marked;
        }

        /// <summary>
        /// Coverage and Found are clamped before validation, so only the resource, origin,
        /// position, radius or time can make the record fail. A probe of the same resource and
        /// origin whose center and radius are each within 1 unit replaces the old one in place.
        /// Otherwise, when 32 probes are held, the one with the smallest Ticks is removed first,
        /// the earliest index on ties.
        /// </summary>
        public bool RecordProbe(SourceResource resource, SourceProbeOrigin origin, float x, float z, float radius, int coverage, int found, long nowTicks)
        {
            var probe = new SourceProbe
            {
                Resource = resource,
                Origin = origin,
                X = x,
                Z = z,
                Radius = radius,
                Coverage = (byte)Math.Max(0, Math.Min(100, coverage)),
                Found = Math.Max(0, Math.Min(65535, found)),
                Ticks = nowTicks
            };
            if (!probe.Valid) return false;
            for (int i = 0; i < probes.Count; i++)
            {
                var existing = probes[i];
                if (existing.Resource == probe.Resource && existing.Origin == probe.Origin &&
                    ResourceSourceRules.Distance(existing.X, existing.Z, x, z) < 1f && Math.Abs(existing.Radius - radius) < 1f)
                {
                    probes[i] = probe;
                    MaterialVersion++;
                    return true;
                }
            }
            if (probes.Count >= MaxProbes)
            {
                int oldest = 0;
                for (int i = 1; i < probes.Count; i++)
                    if (probes[i].Ticks < probes[oldest].Ticks) oldest = i;
                probes.RemoveAt(oldest);
            }
            probes.Add(probe);
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// A question marks a single spot: radius 0, coverage 0.
        /// </summary>
        public bool NoteAsked(SourceResource resource, float x, float z, long nowTicks) =>
            RecordProbe(resource, SourceProbeOrigin.Asked, x, z, 0f, 0, 0, nowTicks);

        /// <summary>
        /// Counts only first-hand evidence: player-shared and exhausted sources are skipped, and
        /// the radius includes its boundary.
        /// </summary>
        public int CountSeenSince(SourceResource resource, float x, float z, float radius, long sinceTicks)
        {
            int count = 0;
            foreach (var source in sources)
            {
                if (source.Resource == resource && source.State != SourceState.Exhausted && source.LastSeenTicks >= sinceTicks &&
                    source.Knowledge != SourceKnowledge.SharedByPlayer && ResourceSourceRules.Distance(source.X, source.Z, x, z) <= radius)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// The per-resource cap is applied before the total cap. Each loop stops once EvictWorst
        /// finds nothing but keep left to remove.
        /// </summary>
        void EnforceCaps(ResourceSource keep, long nowTicks)
        {
            while (CountOf(keep.Resource) > MaxPerResource && EvictWorst(keep.Resource, keep, nowTicks)) { }
            while (sources.Count > MaxSources && EvictWorst(SourceResource.None, keep, nowTicks)) { }
        }

        /// <summary>
        /// SourceResource.None here means any resource.
        /// </summary>
        bool EvictWorst(SourceResource resource, ResourceSource keep, long nowTicks)
        {
            ResourceSource worst = null;
            foreach (var source in sources)
            {
                if (ReferenceEquals(source, keep)) continue;
                if (resource != SourceResource.None && source.Resource != resource) continue;
                if (worst == null || MoreExpendable(source, worst, nowTicks)) worst = source;
            }
            if (worst == null) return false;
            sources.Remove(worst);
            EvictedTotal++;
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// Eviction order: exhausted sources go before live ones, then lower effective confidence,
        /// then older LastSeenTicks, then fewer yields, then the lower id. Example: two live
        /// sources that match on confidence and time, with 3 yields and 0 yields, lose the one with
        /// 0.
        /// </summary>
        internal static bool MoreExpendable(ResourceSource first, ResourceSource second, long nowTicks)
        {
            bool firstExhausted = first.State == SourceState.Exhausted;
            bool secondExhausted = second.State == SourceState.Exhausted;
            if (firstExhausted != secondExhausted) return firstExhausted;
            int firstConfidence = ResourceSourceRules.EffectiveConfidence(first, nowTicks);
            int secondConfidence = ResourceSourceRules.EffectiveConfidence(second, nowTicks);
            if (firstConfidence != secondConfidence) return firstConfidence < secondConfidence;
            if (first.LastSeenTicks != second.LastSeenTicks) return first.LastSeenTicks < second.LastSeenTicks;
            if (first.Yields != second.Yields) return first.Yields < second.Yields;
            return first.Id < second.Id;
        }

        /// <summary>
        /// The first bad record fails the whole restore and leaves memory null. Ids must be unique
        /// and below nextId, and no resource may exceed 40 sources. The given source and probe
        /// objects are taken over as they are, not copied.
        /// </summary>
        internal static bool TryRestore(long worldUid, int nextId, long evictedTotal, List<ResourceSource> restored,
            List<SourceProbe> restoredProbes, out ResourceSourceMemory memory, out string error)
        {
            memory = null;
            error = "";
            if (worldUid == 0 || nextId < 1 || evictedTotal < 0 || restored.Count > MaxSources || restoredProbes.Count > MaxProbes)
            {
                error = "Invalid source memory header";
                return false;
            }
            var ids = new HashSet<int>();
            var perResource = new int[11];
            foreach (var source in restored)
            {
                if (!source.Valid || source.Id >= nextId || !ids.Add(source.Id))
                {
                    error = "Invalid or duplicate source record";
                    return false;
                }
                if (++perResource[(byte)source.Resource] > MaxPerResource)
                {
                    error = "Source memory exceeds a per-resource limit";
                    return false;
                }
            }
            foreach (var probe in restoredProbes)
            {
                if (!probe.Valid)
                {
                    error = "Invalid probe record";
                    return false;
                }
            }
            var result = new ResourceSourceMemory(worldUid) { NextId = nextId, EvictedTotal = evictedTotal };
            result.sources.AddRange(restored);
            result.probes.AddRange(restoredProbes);
            memory = result;
            return true;
        }
    }
}
