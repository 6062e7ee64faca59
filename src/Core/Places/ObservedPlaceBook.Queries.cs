/*
 * Holds the book's list of places and its counters, offers linear lookups by id and by kind, and
 * rebuilds a book from journal data only after checking every record. Restoring rejects a journal
 * with more than 512 places, an invalid or duplicate record, an id at or above nextId, or a kind
 * over its cap.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    // Aggregate state, queries and restore.
    public sealed partial class ObservedPlaceBook
    {
        private readonly List<ObservedPlace> places = new();

        public long WorldUid { get; }
        /// <summary>
        /// A read-only view of the live list, not a copy; it reflects later changes.
        /// </summary>
        public IReadOnlyList<ObservedPlace> Places => places;
        public int Count => places.Count;
        /// <summary>
        /// Every stored id is below NextId, and the counter starts at 1, so a valid id is always
        /// positive.
        /// </summary>
        public int NextId { get; private set; } = 1;
        public long EvictedTotal { get; private set; }
        /// <summary>
        /// Not part of the restore data, so a restored book starts at 0.
        /// </summary>
        public long MaterialVersion { get; private set; }

        public ObservedPlaceBook(long worldUid)
        {
            if (worldUid == 0)
                throw new ArgumentException("Invalid world");
            WorldUid = worldUid;
        }

        public ObservedPlace Find(int id)
        {
            foreach (ObservedPlace place in places)
                if (place.Id == id)
                    return place;
            return null;
        }

        public int CountOf(ObservedPlaceKind kind)
        {
            int count = 0;
            foreach (ObservedPlace place in places)
                if (place.Kind == kind)
                    count++;
            return count;
        }

        internal static bool TryRestore(
            long worldUid,
            int nextId,
            long evictedTotal,
            List<ObservedPlace> restored,
            out ObservedPlaceBook book,
            out string error)
        {
            book = null;
            error = "";
            // The 512 limit matches the global cap that EnforceCaps keeps during normal use.
            if (worldUid == 0 || nextId < 1 || evictedTotal < 0 || restored.Count > 512)
            {
                error = "Invalid place journal header";
                return false;
            }

            HashSet<int> ids = new();
            // One counter per kind, indexed by the kind's numeric value.
            int[] counts = new int[13];
            foreach (ObservedPlace place in restored)
            {
                // Valid runs before the kind is used as an index. Ids must be unique and below
                // nextId so that new ids never collide with restored ones.
                if (!place.Valid || place.Id >= nextId || !ids.Add(place.Id))
                {
                    error = "Invalid or duplicate place record";
                    return false;
                }
                if (++counts[(int)place.Kind] > ObservedPlaceRules.KindCap(place.Kind))
                {
                    error = "Place journal exceeds a per-kind limit";
                    return false;
                }
            }

            book = new ObservedPlaceBook(worldUid)
            {
                NextId = nextId,
                EvictedTotal = evictedTotal
            };
            // The list's elements are adopted by reference; the caller's ObservedPlace instances
            // become the book's places.
            book.places.AddRange(restored);
            return true;
        }
    }
}
