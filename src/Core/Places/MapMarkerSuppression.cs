using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// Markers the player cleared from the map. While a cleared marker is suppressed
    /// and its icon is missing, the planner skips it instead of repainting it.
    /// Matching is by marker key; a marker that has grown since it was cleared shows again.
    /// </summary>
    public sealed class MapMarkerSuppression
    {
        /// <summary>How long a cleared marker stays hidden.</summary>
        public const long SuppressSeconds = 30L * 60L;

        /// <summary>
        /// Hard cap on remembered clearings.
        /// </summary>
        private const int MaximumEntries = 256;

        private readonly Dictionary<string, (long until, int count)> entries =
            new Dictionary<string, (long, int)>(StringComparer.Ordinal);

        public int Count => entries.Count;

        public void Suppress(MapMarker marker, long nowTicks)
        {
            if (marker == null)
            {
                return;
            }

            // Expired entries are pruned only when the table is full.
            if (entries.Count >= MaximumEntries)
            {
                Prune(nowTicks);
            }

            // If nothing has expired, the new suppression is dropped and the existing ones stay.
            if (entries.Count >= MaximumEntries)
            {
                return;
            }

            // Suppressing the same key again restarts its window. 30 minutes is 18,000,000,000
            // ticks. The count at clearing time is stored for the growth check.
            entries[marker.Key] = (nowTicks + SuppressSeconds * TimeSpan.TicksPerSecond, marker.Count);
        }

        public bool IsSuppressed(MapMarker marker, long nowTicks)
        {
            if (marker == null || !entries.TryGetValue(marker.Key, out (long until, int count) entry))
            {
                return false;
            }

            // Lookups also expire entries. An entry past its time, or one whose marker count has
            // grown, is removed and no longer hides the marker.
            if (nowTicks >= entry.until || marker.Count > entry.count)
            {
                entries.Remove(marker.Key);
                return false;
            }

            return true;
        }

        public void Clear()
        {
            entries.Clear();
        }

        private void Prune(long nowTicks)
        {
            List<string> dead = new List<string>();
            foreach (System.Collections.Generic.KeyValuePair<string, (long until, int count)> pair in entries)
            {
                if (nowTicks >= pair.Value.until)
                {
                    dead.Add(pair.Key);
                }
            }

            foreach (string key in dead)
            {
                entries.Remove(key);
            }
        }
    }
}
