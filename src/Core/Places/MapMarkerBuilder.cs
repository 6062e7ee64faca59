/*
 * Turns observed places into a capped list of map markers. Build keeps only places an NPC observed
 * that are still present, classifiable, allowed by the policy and not expired, then sorts them by
 * subkind priority and id before clustering them greedily. Each candidate joins the nearest
 * cluster of the same subkind within that subkind's merge radius, or starts a new one. Clusters
 * below the subkind's minimum count are dropped. The survivors become markers, split into danger
 * and other lists, each sorted by CompareMarkers, with danger markers placed first and holding up
 * to 32 of the 48 slots.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Places;

public static class MapMarkerBuilder
{
    /// <summary>
    /// Danger markers may fill at most this many slots; other markers get whatever remains of
    /// MaximumMarkers.
    /// </summary>
    private const int MaximumDangerMarkers = 32;
    private const int MaximumMarkers = 48;

    /// <summary>
    /// Rejects a null book with an exception, unlike the list overload, which treats a null list as
    /// empty.
    /// </summary>
    public static List<MapMarker> Build(
        ObservedPlaceBook book, long nowTicks, MapMarkerPolicy policy)
    {
        if (book is null) throw new ArgumentNullException(nameof(book));
        return Build(book.Places, nowTicks, policy);
    }

    public static List<MapMarker> Build(
        IReadOnlyList<ObservedPlace>? places, long nowTicks, MapMarkerPolicy policy)
    {
        // Callers always get a list: it is empty when places is null, the policy is disabled or
        // the clock is negative.
        var result = new List<MapMarker>();
        if (places is null || !policy.Enabled || nowTicks < 0) return result;
        var candidates = new List<(ObservedPlace Place, MapMarkerCategory Category,
            MapMarkerSubkind Subkind)>();
        foreach (var place in places)
        {
            // A place is skipped if it is null, not observed by an NPC, not Present,
            // unclassifiable, disallowed by the policy, or expired for its subkind at nowTicks.
            if (place is null || place.Source != ObservedPlaceSource.ObservedByNpc ||
                place.Condition != ObservedPlaceCondition.Present ||
                !MapMarkerRules.TryClassify(place, out var category, out var subkind) ||
                !policy.Allows(category, subkind) ||
                MapMarkerRules.IsExpired(place, subkind, nowTicks)) continue;
            candidates.Add((place, category, subkind));
        }
        // Higher priority first; equal priority keeps place id order.
        candidates.Sort((a, b) =>
        {
            int order = MapMarkerRules.Priority(b.Subkind)
                .CompareTo(MapMarkerRules.Priority(a.Subkind));
            return order != 0 ? order : a.Place.Id.CompareTo(b.Place.Id);
        });

        // Candidates arrive in priority-then-id order, so with distinct ids the cluster a place
        // joins depends on priority and id, not on the input order.
        var clusters = new List<Cluster>();
        foreach (var (place, category, subkind) in candidates)
        {
            // The radius is compared squared to avoid a square root; a place exactly on the radius
            // still merges, and on equal distances the earlier cluster wins.
            float radius = MapMarkerRules.MergeRadius(subkind);
            Cluster? target = null; float best = float.MaxValue;
            foreach (var cluster in clusters)
            {
                if (cluster.Subkind != subkind) continue;
                // Distance is taken to the cluster's current centroid, which shifts as members
                // join, so a cluster can gather places farther than the radius from its first
                // member.
                float dx = cluster.X - place.X, dz = cluster.Z - place.Z;
                float squared = dx * dx + dz * dz;
                if (squared > radius * radius || squared >= best) continue;
                target = cluster; best = squared;
            }
            if (target is null)
            {
                target = new Cluster { Category = category, Subkind = subkind };
                clusters.Add(target);
            }
            // Position sums and Weight give an unweighted mean of member positions. Count instead
            // adds each Quantity, at least 1, and clamps at 65535; quantities 0, 3 and 70000 give
            // 1, then 4, then 65535.
            target.SumX += place.X; target.SumY += place.Y; target.SumZ += place.Z;
            target.Weight += 1d;
            target.Count = (int)Math.Min(
                (long)target.Count + Math.Max(1, place.Quantity), 65535L);
            if (place.Confidence > target.Confidence) target.Confidence = place.Confidence;
            if (place.FirstObservedTicks < target.First) target.First = place.FirstObservedTicks;
            // With >=, a later member with the same last-seen time becomes Newest, and Newest
            // alone decides the marker's freshness below.
            if (place.LastObservedTicks >= target.Last)
            { target.Last = place.LastObservedTicks; target.Newest = place; }
            // Detail is taken from the member with the smallest id, the same place reported as the
            // marker's PlaceId.
            if (place.Id < target.MinId) { target.MinId = place.Id; target.Detail = place.Detail; }
        }

        var danger = new List<MapMarker>();
        var other = new List<MapMarker>();
        foreach (var cluster in clusters)
        {
            // Clusters whose summed count is below the subkind minimum are dropped, as is any
            // cluster without a Newest place, since its freshness cannot be assessed.
            if (cluster.Count < MapMarkerRules.MinimumCount(cluster.Subkind) ||
                cluster.Newest is null) continue;
            var freshness = ObservedPlaceRules.Assess(cluster.Newest, nowTicks);
            var marker = new MapMarker(cluster.Category, cluster.Subkind,
                cluster.X, cluster.Y, cluster.Z, cluster.Count, cluster.Confidence,
                cluster.First, cluster.Last, freshness, cluster.MinId, cluster.Detail);
            (marker.IsDanger ? danger : other).Add(marker);
        }
        danger.Sort(CompareMarkers);
        other.Sort(CompareMarkers);
        // Example: with 40 danger markers, 32 are kept and room is 16; with 5, room is 43.
        if (danger.Count > MaximumDangerMarkers)
            danger.RemoveRange(MaximumDangerMarkers, danger.Count - MaximumDangerMarkers);
        int room = MaximumMarkers - danger.Count;
        if (other.Count > room) other.RemoveRange(room, other.Count - room);
        result.AddRange(danger);
        result.AddRange(other);
        return result;
    }

    /// <summary>
    /// Orders by higher priority, then lower Freshness value, then more recent sighting, then
    /// larger count, then smaller place id, so the order is total for distinct ids.
    /// </summary>
    private static int CompareMarkers(MapMarker a, MapMarker b)
    {
        int order = MapMarkerRules.Priority(b.Subkind).CompareTo(MapMarkerRules.Priority(a.Subkind));
        if (order != 0) return order;
        order = a.Freshness.CompareTo(b.Freshness);
        if (order != 0) return order;
        order = b.LastObservedTicks.CompareTo(a.LastObservedTicks);
        if (order != 0) return order;
        order = b.Count.CompareTo(a.Count);
        return order != 0 ? order : a.PlaceId.CompareTo(b.PlaceId);
    }

    public static int CountBy(IReadOnlyList<MapMarker>? markers, MapMarkerCategory category)
    {
        int count = 0;
        // A null list counts as zero markers.
        if (markers is null) return count;
        foreach (var marker in markers)
            if (marker.Category == category) count++;
        return count;
    }

    /// <summary>
    /// Mutable accumulator used only while building. First and MinId start at their type maximums
    /// so the first member always replaces them; X, Y and Z divide by Weight, which is at least 1
    /// once a member has joined.
    /// </summary>
    private sealed class Cluster
    {
        internal MapMarkerCategory Category;
        internal MapMarkerSubkind Subkind;
        internal double SumX, SumY, SumZ, Weight;
        internal int Count;
        internal byte Confidence;
        internal long First = long.MaxValue;
        internal long Last;
        internal ObservedPlace? Newest;
        internal int MinId = int.MaxValue;
        internal string Detail = "";
        internal float X => (float)(SumX / Weight);
        internal float Y => (float)(SumY / Weight);
        internal float Z => (float)(SumZ / Weight);
    }
}
