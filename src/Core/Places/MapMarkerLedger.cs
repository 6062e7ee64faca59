/*
 * Tracks which marker each live pin handle stands for, keeping two dictionaries in step: handle to
 * marker and marker key to handle, so one place sits under at most one handle. Created inserts or
 * replaces an entry and then evicts until the count is back at MaximumEntries. Forget removes one
 * handle. Reconcile drops the handles the caller no longer reports as alive and returns their
 * markers. Eviction prefers non-danger pins, then lower Priority, then lower handle, and spares
 * the pin just created unless it is the only entry left.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// What the tracker last put on the map: a bounded map from the game's pin handle
    /// to its marker.
    /// </summary>
    public sealed class MapMarkerLedger
    {
        /// <summary>Most pins the ledger keeps track of.</summary>
        public const int MaximumEntries = 128;

        private readonly Dictionary<int, MapMarker> byHandle = new Dictionary<int, MapMarker>();
        /// <summary>
        /// This is the reverse index by marker key. Ordinal comparison matches how keys are built
        /// from invariant digits and colons.
        /// </summary>
        private readonly Dictionary<string, int> handleByKey = new Dictionary<string, int>(StringComparer.Ordinal);

        public int Count => byHandle.Count;

        /// <summary>Records a created pin. Re-creating a pin for the same handle replaces it.</summary>
        public void Created(int handle, MapMarker marker)
        {
            if (marker == null)
            {
                return;
            }

            // The old marker's key is dropped first, or the reverse index would keep pointing a
            // stale key at this handle.
            if (byHandle.TryGetValue(handle, out MapMarker stale))
            {
                byHandle.Remove(handle);
                handleByKey.Remove(stale.Key);
            }

            // If the same key is held under another handle, that entry leaves the forward map, so
            // the key ends up with exactly one handle.
            if (handleByKey.TryGetValue(marker.Key, out int other) && other != handle)
            {
                // The same place was recorded under another handle.
                byHandle.Remove(other);
                handleByKey.Remove(marker.Key);
            }

            byHandle[handle] = marker;
            handleByKey[marker.Key] = handle;

            // Each call adds at most one entry, so a ledger that held 128 reaches 129 and one
            // eviction brings it back to 128.
            while (byHandle.Count > MaximumEntries)
            {
                EvictLeastImportant(handle);
            }
        }

        public void Forget(int handle)
        {
            if (byHandle.TryGetValue(handle, out MapMarker marker))
            {
                byHandle.Remove(handle);
                // This guard keeps the call from unmapping a key that now belongs to a different
                // handle.
                if (handleByKey.TryGetValue(marker.Key, out int mapped) && mapped == handle)
                {
                    handleByKey.Remove(marker.Key);
                }
            }
        }

        // Non-dangers first, then the least valuable pins, lowest handle first.
        private void EvictLeastImportant(int keep)
        {
            int victim = int.MinValue;
            MapMarker victimMarker = null;
            bool found = false;

            foreach (KeyValuePair<int, MapMarker> pair in byHandle)
            {
                if (pair.Key == keep)
                {
                    continue;
                }

                // The first candidate seeds the victim. After that, a pair replaces it only when
                // Less ranks it lower. For example, any food pin goes before any danger pin, and
                // between two Wood pins (priority 24) the lower handle goes.
                if (!found || Less(pair.Value, pair.Key, victimMarker, victim))
                {
                    victim = pair.Key;
                    victimMarker = pair.Value;
                    found = true;
                }
            }

            if (found)
            {
                Forget(victim);
            }
            else
            {
                // This is reached only when keep is the sole entry, so the cap is kept by dropping
                // the new pin itself.
                Forget(keep);
            }
        }

        /// <summary>
        /// Returns true when pin a with handle ha should be evicted before pin b with handle hb.
        /// </summary>
        private static bool Less(MapMarker a, int ha, MapMarker b, int hb)
        {
            if (a.IsDanger != b.IsDanger)
            {
                // A non-danger always ranks below a danger, so danger pins are evicted last.
                return !a.IsDanger;
            }

            int priorityA = MapMarkerRules.Priority(a.Subkind);
            int priorityB = MapMarkerRules.Priority(b.Subkind);
            if (priorityA != priorityB)
            {
                return priorityA < priorityB;
            }

            return ha < hb;
        }

        /// <summary>Drops ledger entries whose pins no longer exist and returns their markers.</summary>
        public List<MapMarker> Reconcile(ICollection<int> aliveHandles)
        {
            List<MapMarker> missing = new List<MapMarker>();
            List<int> dead = new List<int>();

            // Dead handles are collected first and forgotten afterwards, because removing entries
            // from a Dictionary while enumerating it throws.
            foreach (KeyValuePair<int, MapMarker> pair in byHandle)
            {
                if (!aliveHandles.Contains(pair.Key))
                {
                    dead.Add(pair.Key);
                    missing.Add(pair.Value);
                }
            }

            foreach (int handle in dead)
            {
                Forget(handle);
            }

            return missing;
        }
    }
}
