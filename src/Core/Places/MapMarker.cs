/*
 * Holds one immutable marker candidate. The constructor clamps the count to at least 1 and the
 * confidence to at most 100, keeps the last-observed time no earlier than the first, and turns a
 * null detail into an empty string. Key is built once by MapMarkerRules.KeyOf and then cached, so
 * ledger, suppression and announcer lookups see the same key for the life of the marker.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// One merged marker candidate.
    /// </summary>
    public sealed class MapMarker
    {
        /// <summary>
        /// Cached result of KeyOf, null until Key is first read. Caching holds because subkind, X
        /// and Z never change after construction.
        /// </summary>
        private string key;

        public MapMarker(
            MapMarkerCategory category,
            MapMarkerSubkind subkind,
            float x,
            float y,
            float z,
            int count,
            byte confidence,
            long firstObservedTicks,
            long lastObservedTicks,
            ObservedPlaceFreshness freshness,
            int placeId,
            string detail)
        {
            Category = category;
            Subkind = subkind;
            X = x;
            Y = y;
            Z = z;
            // A count of 0 or -3 becomes 1, so every marker counts as at least one observation.
            Count = Math.Max(1, count);
            // A confidence of 250 becomes 100, keeping the value in the range 0 to 100.
            Confidence = Math.Min((byte)100, confidence);
            FirstObservedTicks = firstObservedTicks;
            // If last is earlier than first, for example first 500 and last 200, last becomes 500,
            // so the observed span is never negative.
            LastObservedTicks = Math.Max(firstObservedTicks, lastObservedTicks);
            Freshness = freshness;
            PlaceId = placeId;
            Detail = detail ?? "";
        }

        public MapMarkerCategory Category { get; }
        public MapMarkerSubkind Subkind { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public int Count { get; }
        public byte Confidence { get; }
        public long FirstObservedTicks { get; }
        public long LastObservedTicks { get; }
        public ObservedPlaceFreshness Freshness { get; }
        public int PlaceId { get; }

        /// <summary>Detail text of the marker.</summary>
        public string Detail { get; }

        public bool IsDanger => Category == MapMarkerCategory.Danger;

        /// <summary>Stable identity: subkind and cell.</summary>
        public string Key => key ?? (key = MapMarkerRules.KeyOf(this));
    }
}
