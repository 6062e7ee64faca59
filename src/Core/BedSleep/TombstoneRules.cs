using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

/// <summary>
/// The player's own deaths, quietly remembered on the map.  One pin per remaining
/// remembered incident (not per retained craft), newest first, bounded, and
/// removed when the stash is drained.
/// </summary>
public static class TombstoneRules
{
    public const int MaximumPins = 4;

    /// <summary>
    /// Needs an open incident with items and remaining units. Only the coordinate set that will be
    /// pinned is checked. It must be finite, within ±100000 on x and z and within ±10000 on y.
    /// </summary>
    public static bool Wanted(in TombstoneIncident i)
    {
        if (!i.IsOpen || i.ItemCount <= 0 || i.RemainingUnits <= 0) return false;
        // A recorded drop site wins over the body position; the body position
        // is used only when no drop site exists.
        if (!i.HasDropSite) return Finite(i.X, i.Y, i.Z);
        return Finite(i.DropX, i.DropY, i.DropZ);
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 code units, masked to a non-negative int, so the same id
    /// always yields the same marker id. Null is hashed as an empty id.
    /// </summary>
    public static int StableId(string id)
    {
        unchecked
        {
            uint h = 2166136261u;
            string s = id ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }
            return (int)(h & 0x7fffffffu);
        }
    }

    /// <summary>
    /// Sorted newest first by UtcTicks, with ties broken by ordinal Id so the order is
    /// deterministic, then capped at MaximumPins. The unit count shown is never below 1.
    /// </summary>
    public static List<MapMarker> Markers(IReadOnlyList<TombstoneIncident> incidents, MapMarkerPolicy policy)
    {
        var result = new List<MapMarker>();
        if (incidents == null || !policy.Enabled) return result;
        var wanted = new List<TombstoneIncident>();
        foreach (var incident in incidents) if (Wanted(incident)) wanted.Add(incident);
        wanted.Sort((a, b) =>
        {
            int c = b.UtcTicks.CompareTo(a.UtcTicks);
            return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
        });
        foreach (var incident in wanted)
        {
            if (result.Count >= MaximumPins) break;
            // HasDropSite is the deciding flag: any incident that carries a
            // drop site is pinned there rather than at the body position.
            float x = incident.HasDropSite ? incident.DropX : incident.X;
            float y = incident.HasDropSite ? incident.DropY : incident.Y;
            float z = incident.HasDropSite ? incident.DropZ : incident.Z;
            result.Add(new MapMarker(MapMarkerCategory.Death, MapMarkerSubkind.Tombstone,
                x, y, z, System.Math.Max(1, incident.RemainingUnits), 100, incident.UtcTicks,
                incident.UtcTicks, ObservedPlaceFreshness.Current, StableId(incident.Id), "Tombstone"));
        }
        return result;
    }

    /// <summary>
    /// Tombstones go first and take their places before anything else, with 48 markers in total.
    /// Other markers fill only what remains. Non-tombstones in the first list and tombstones in the
    /// second are dropped.
    /// </summary>
    public static List<MapMarker> Compose(IReadOnlyList<MapMarker> tombstones, IReadOnlyList<MapMarker> others)
    {
        var result = new List<MapMarker>();
        if (tombstones != null)
            foreach (var m in tombstones)
                if (m.Subkind == MapMarkerSubkind.Tombstone && result.Count < 48) result.Add(m);
        if (others != null)
            foreach (var m in others)
            {
                if (result.Count >= 48) break;
                if (m.Subkind != MapMarkerSubkind.Tombstone) result.Add(m);
            }
        return result;
    }

    /// <summary>
    /// Runs the full Markers filter on one incident. The result is false, with a null marker, when
    /// the policy is off or the incident is not wanted.
    /// </summary>
    public static bool TryMarker(in TombstoneIncident incident, MapMarkerPolicy policy, out MapMarker marker)
    {
        marker = null;
        var list = Markers(new[] { incident }, policy);
        if (list.Count == 0) return false;
        marker = list[0];
        return true;
    }

    private static bool Finite(float x, float y, float z)
    {
        return !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(y) && !float.IsInfinity(y)
            && !float.IsNaN(z) && !float.IsInfinity(z)
            && Math.Abs(x) <= 100000f && Math.Abs(z) <= 100000f && Math.Abs(y) <= 10000f;
    }
}
