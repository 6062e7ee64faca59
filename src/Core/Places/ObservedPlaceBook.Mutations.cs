/*
 * Applies a sighting to the place book, either adding a new place or merging it into an existing
 * one, and keeps the per-kind and global size limits after every addition. Record validates the
 * sighting and calls FindMatch, which looks for the same object identity first and then for the
 * nearest place of the same kind within the cluster radius. Every change that affects stored data
 * increments MaterialVersion, which other code can compare to detect change. UpdateCampDetail and
 * MarkGone edit a single place by id. PendingShare and MarkShared form a cycle: read the
 * NPC-observed places that are new or changed, then stamp the ones that were actually shared.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    // Application mutations and aggregate capacity maintenance.
    public sealed partial class ObservedPlaceBook
    {
        /// <summary>
        /// Returns what happened; place is null only when the result is Rejected, and otherwise
        /// refers to the stored instance.
        /// </summary>
        public ObservedPlaceChange Record(
            PlaceSighting sighting,
            ObservedPlaceSource source,
            byte confidence,
            long nowTicks,
            out ObservedPlace place)
        {
            place = null;
            // The detail is sanitized before validation and matching, so both work on the exact
            // string that gets stored.
            string detail = ObservedPlaceRules.SanitizeDetail(sighting.Detail);
            // A sighting can never record Gone; only MarkGone sets that condition. Invalid kinds,
            // positions, sources, details, quantities below 1, confidence above 100 and negative
            // ticks are all rejected without any change.
            if (!ObservedPlaceRules.ValidKind(sighting.Kind) || !ObservedPlaceRules.ValidPosition(sighting.X, sighting.Y, sighting.Z) ||
                (source != ObservedPlaceSource.ObservedByNpc && source != ObservedPlaceSource.GivenByPlayer) ||
                sighting.Quantity < 1 || sighting.Condition == ObservedPlaceCondition.Gone ||
                sighting.Condition > ObservedPlaceCondition.Depleted ||
                confidence > 100 || nowTicks < 0 || !ObservedPlaceRules.ValidDetail(detail))
                return ObservedPlaceChange.Rejected;

            // Clamped so that the stored quantity stays within the 1..65535 range that
            // ObservedPlace.Valid requires on restore.
            int quantity = Math.Min(sighting.Quantity, 65535);
            // A null persistence takes the kind's default, and the result is still range-checked.
            ObservedPlacePersistence persistence = sighting.Persistence ?? ObservedPlaceRules.DefaultPersistence(sighting.Kind);
            if (persistence > ObservedPlacePersistence.Stable)
                return ObservedPlaceChange.Rejected;

            // Information given by the player is capped at confidence 60, whatever the caller
            // passes.
            if (source == ObservedPlaceSource.GivenByPlayer)
                confidence = Math.Min(confidence, (byte)60);

            ObservedPlace match = FindMatch(sighting, detail);
            if (match == null)
            {
                // Ids only ever increase and are never reused, so once int.MaxValue is reached,
                // new places are refused while merges still work.
                if (NextId >= int.MaxValue)
                    return ObservedPlaceChange.Rejected;

                place = new ObservedPlace
                {
                    Id = NextId++,
                    Kind = sighting.Kind,
                    Source = source,
                    Persistence = persistence,
                    Condition = sighting.Condition,
                    Detail = detail,
                    X = sighting.X,
                    Y = sighting.Y,
                    Z = sighting.Z,
                    Confidence = confidence,
                    Quantity = quantity,
                    Observations = 1,
                    FirstObservedTicks = nowTicks,
                    LastObservedTicks = nowTicks,
                    ObjectUser = sighting.ObjectUser,
                    ObjectId = sighting.ObjectId
                };
                places.Add(place);
                // MaterialVersion is incremented before EnforceCaps, which increments it again for
                // each eviction.
                MaterialVersion++;
                // The new place is passed as keep so that the cap pass never evicts the place that
                // was just added.
                EnforceCaps(place, nowTicks);
                return ObservedPlaceChange.Added;
            }

            place = match;
            // A player hint never overrides a place the NPC saw itself; nothing is modified, and
            // place still refers to the existing record.
            if (match.Source == ObservedPlaceSource.ObservedByNpc && source == ObservedPlaceSource.GivenByPlayer)
                return ObservedPlaceChange.Unchanged;

            // When the NPC sees something for itself that the player had described, the record
            // becomes NPC-observed and takes the observed position.
            bool upgraded = match.Source == ObservedPlaceSource.GivenByPlayer && source == ObservedPlaceSource.ObservedByNpc;
            bool material = upgraded;
            if (upgraded)
            {
                match.Source = ObservedPlaceSource.ObservedByNpc;
                match.X = sighting.X;
                match.Y = sighting.Y;
                match.Z = sighting.Z;
            }
            else if (match.Persistence == ObservedPlacePersistence.Transient && !sighting.HasObjectId)
            {
                float dx = match.X - sighting.X;
                float dz = match.Z - sighting.Z;
                if (dx * dx + dz * dz >= 1f)
                    material = true;
                match.X = sighting.X;
                match.Y = sighting.Y;
                match.Z = sighting.Z;
            }

            // An object id is adopted the first time one arrives and is never replaced afterwards.
            if (sighting.HasObjectId && !match.HasObjectId)
            {
                match.ObjectUser = sighting.ObjectUser;
                match.ObjectId = sighting.ObjectId;
                material = true;
            }

            // The comparison runs before the overwrite below; a change in confidence alone does
            // not count as material.
            if (match.Condition != sighting.Condition || match.Persistence != persistence)
                material = true;
            match.Condition = sighting.Condition;
            // Confidence is replaced by the latest value, not raised, so a low-confidence sighting
            // can lower it.
            match.Confidence = confidence;
            match.Persistence = persistence;
            // Only kinds that count the latest quantity take the new number; other kinds keep the
            // quantity from their first sighting.
            if (ObservedPlaceRules.CountsLatestQuantity(match.Kind))
            {
                if (match.Quantity != quantity)
                    material = true;
                match.Quantity = quantity;
            }

            // Max keeps LastObservedTicks from going backwards if ticks arrive out of order.
            match.LastObservedTicks = Math.Max(match.LastObservedTicks, nowTicks);
            // Saturates at 65535, the upper bound that Valid allows.
            if (match.Observations < 65535)
                match.Observations++;
            if (material)
                MaterialVersion++;
            // Refreshed is returned even when nothing material changed; only the change of source
            // is reported differently.
            return upgraded ? ObservedPlaceChange.Upgraded : ObservedPlaceChange.Refreshed;
        }

        /// <summary>
        /// An object-identity match (same kind, user and id) wins outright, and the first one in
        /// list order is returned. Otherwise the closest place of the same kind within the kind's
        /// radius is chosen, using horizontal squared distances; on equal distance the earlier
        /// place stays, because the comparison is strict.
        /// </summary>
        private ObservedPlace FindMatch(PlaceSighting sighting, string detail)
        {
            bool hasObject = sighting.HasObjectId;
            if (hasObject)
            {
                foreach (ObservedPlace place in places)
                    if (place.Kind == sighting.Kind && place.ObjectUser == sighting.ObjectUser && place.ObjectId == sighting.ObjectId)
                        return place;
            }

            float radius = ObservedPlaceRules.ClusterRadius(sighting.Kind);
            bool needsSameDetail = ObservedPlaceRules.DetailSeparatesPlaces(sighting.Kind);
            ObservedPlace best = null;
            float bestDistance = float.MaxValue;
            foreach (ObservedPlace place in places)
            {
                if (place.Kind != sighting.Kind)
                    continue;
                // Two different objects must not merge just because they are close, so places with
                // their own id are skipped when the sighting has one.
                if (hasObject && place.HasObjectId)
                    continue;
                // For kinds where the detail separates places, the details must be equal by
                // ordinal comparison before distance is considered.
                if (needsSameDetail && !string.Equals(place.Detail, detail, StringComparison.Ordinal))
                    continue;
                float dx = place.X - sighting.X;
                float dz = place.Z - sighting.Z;
                float distance = dx * dx + dz * dz;
                if (distance <= radius * radius && distance < bestDistance)
                {
                    best = place;
                    bestDistance = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Accepts only Camp places; the Depleted condition is refused here and Gone is accepted.
        /// Returns false without any change when a check fails.
        /// </summary>
        public bool UpdateCampDetail(int id, string detail, float x, float y, float z, ObservedPlaceCondition condition, long nowTicks)
        {
            ObservedPlace place = Find(id);
            if (place == null || place.Kind != ObservedPlaceKind.Camp || nowTicks < 0 ||
                !ObservedPlaceRules.ValidDetail(detail) || condition == ObservedPlaceCondition.Depleted ||
                !ObservedPlaceRules.ValidPosition(x, y, z))
                return false;

            // The position change is measured as horizontal Manhattan distance; for example, 0.3 m
            // in X plus 0.3 m in Z gives 0.6, which is above 0.5 and so counts as material.
            bool material = place.Detail != detail || place.Condition != condition ||
                Math.Abs(place.X - x) + Math.Abs(place.Z - z) > .5f;
            place.Detail = detail;
            place.Condition = condition;
            place.X = x;
            place.Y = y;
            place.Z = z;
            place.LastObservedTicks = Math.Max(place.LastObservedTicks, nowTicks);
            if (place.Observations < 65535)
                place.Observations++;
            if (material)
                MaterialVersion++;
            return true;
        }

        /// <summary>
        /// Only NPC-observed places that are not already Gone can be marked; player hints are left
        /// as they are. A successful call always increments MaterialVersion.
        /// </summary>
        public bool MarkGone(int id, long nowTicks)
        {
            ObservedPlace place = Find(id);
            if (place == null || place.Source != ObservedPlaceSource.ObservedByNpc ||
                place.Condition == ObservedPlaceCondition.Gone || nowTicks < 0)
                return false;
            place.Condition = ObservedPlaceCondition.Gone;
            place.LastObservedTicks = Math.Max(place.LastObservedTicks, nowTicks);
            if (place.Observations < 65535)
                place.Observations++;
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, includes Gone places, measures
        /// horizontally and includes the boundary.
        /// </summary>
        public void CollectNear(float x, float z, float radius, List<ObservedPlace> output)
        {
            float maximumDistance = radius * radius;
            foreach (ObservedPlace place in places)
            {
                float dx = place.X - x;
                float dz = place.Z - z;
                if (dx * dx + dz * dz <= maximumDistance)
                    output.Add(place);
            }
        }

        /// <summary>
        /// Player-given places are never pending. A place is pending when it has never been shared
        /// or has been observed after its last share.
        /// </summary>
        public List<ObservedPlace> PendingShare()
        {
            List<ObservedPlace> pending = new();
            foreach (ObservedPlace place in places)
                if (place.Source == ObservedPlaceSource.ObservedByNpc && (place.NeverShared || place.ChangedSinceShare))
                    pending.Add(place);
            return pending;
        }

        /// <summary>
        /// Each place is looked up by id, so copies can be passed in and the stored instance is the
        /// one stamped; unknown ids are skipped. Setting SharedTicks to at least LastObservedTicks
        /// makes ChangedSinceShare false right away. If both values are 0, SharedTicks stays 0 and
        /// the place still counts as never shared.
        /// </summary>
        public int MarkShared(IEnumerable<ObservedPlace> shared, long nowTicks)
        {
            int count = 0;
            foreach (ObservedPlace place in shared)
            {
                ObservedPlace stored = Find(place.Id);
                if (stored == null)
                    continue;
                stored.SharedTicks = Math.Max(nowTicks, stored.LastObservedTicks);
                count++;
            }
            if (count > 0)
                MaterialVersion++;
            return count;
        }

        /// <summary>
        /// Applies the per-kind cap of the new place's kind first, then the global limit of 512.
        /// Each loop stops when no candidate besides keep remains, so it cannot spin.
        /// </summary>
        private void EnforceCaps(ObservedPlace keep, long nowTicks)
        {
            while (CountOf(keep.Kind) > ObservedPlaceRules.KindCap(keep.Kind))
                if (!EvictWorst(keep.Kind, keep, nowTicks))
                    break;
            while (places.Count > 512)
                if (!EvictWorst(ObservedPlaceKind.None, keep, nowTicks))
                    break;
        }

        /// <summary>
        /// Kind None means a place of any kind can be evicted.
        /// </summary>
        private bool EvictWorst(ObservedPlaceKind kind, ObservedPlace keep, long nowTicks)
        {
            ObservedPlace worst = null;
            foreach (ObservedPlace place in places)
            {
                if (ReferenceEquals(place, keep) || (kind != ObservedPlaceKind.None && place.Kind != kind))
                    continue;
                if (worst == null || MoreExpendable(place, worst, nowTicks))
                    worst = place;
            }

            if (worst == null)
                return false;
            places.Remove(worst);
            EvictedTotal++;
            MaterialVersion++;
            return true;
        }

        /// <summary>
        /// A higher rank is evicted first, then an older last observation, then a lower confidence;
        /// when all three are equal, the earlier place in the list is kept as worst.
        /// </summary>
        private static bool MoreExpendable(ObservedPlace a, ObservedPlace b, long nowTicks)
        {
            int rank = Rank(a, nowTicks);
            int other = Rank(b, nowTicks);
            if (rank != other)
                return rank > other;
            if (a.LastObservedTicks != b.LastObservedTicks)
                return a.LastObservedTicks < b.LastObservedTicks;
            return a.Confidence < b.Confidence;
        }

        /// <summary>
        /// The order of expendability is Gone (3), then Old (2), then NeedsRecheck (1), then
        /// everything else (0).
        /// </summary>
        private static int Rank(ObservedPlace place, long nowTicks)
        {
            if (place.Condition == ObservedPlaceCondition.Gone)
                return 3;
            ObservedPlaceFreshness freshness = ObservedPlaceRules.Assess(place, nowTicks);
            if (freshness == ObservedPlaceFreshness.NeedsRecheck)
                return 1;
            return freshness == ObservedPlaceFreshness.Old ? 2 : 0;
        }
    }
}
