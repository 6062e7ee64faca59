/*
 * Tracks how many of a needed item have been gained since a baseline count. It credits gains
 * reported by pickup events and checks them against the observed held count. Credit and Reject
 * record event ids in bounded memory, so a repeated event counts once, while Observe updates the
 * held count that the derived properties compare against. Restore rebuilds a ledger from a saved
 * baseline, need and credit.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{

    // Counts credited loot pickups against a baseline, ignoring repeated event identifiers.
    public sealed class DungeonLootLedger
    {
        /// <summary>
        /// Only the latest 256 event ids are remembered; an id older than that is no longer seen as
        /// a duplicate.
        /// </summary>
        private const int EventMemory = 256;
        private readonly HashSet<long> events = new HashSet<long>();
        private readonly Queue<long> order = new Queue<long>();

        public int Baseline { get; private set; }
        public int Needed { get; }
        public int Held { get; private set; }
        public int Credited { get; private set; }
        public int Rejected { get; private set; }
        public int Duplicates { get; private set; }

        public DungeonLootLedger(int baseline, int needed, int credited = 0)
        {
            Baseline = Math.Max(0, baseline);
            Needed = Math.Max(0, needed);
            Held = Baseline;
            Credited = Math.Max(0, credited);
        }

        /// <summary>
        /// Confirmed is credit backed by real growth: with baseline 5, held 8 and credited 4 it is
        /// 3. Lost is credit the held count no longer shows (1 here), and Unexplained is growth
        /// beyond credit.
        /// </summary>
        public int Confirmed => Math.Max(0, Math.Min(Credited, Held - Baseline));
        public int Lost => Math.Max(0, Credited - Math.Max(0, Held - Baseline));
        public int Unexplained => Math.Max(0, Held - Baseline - Credited);
        public int Remaining => Math.Max(0, Needed - Confirmed);
        public bool Satisfied => Needed > 0 && Confirmed >= Needed;

        public void Observe(int held)
        {
            Held = Math.Max(0, held);
        }

        /// <summary>
        /// Rejects id 0 or negative counts without remembering the id, and returns 0 for a
        /// duplicate. Otherwise the id is remembered even if the gain is then rejected. A gain is
        /// capped by expectedMax when that is positive and by int.MaxValue overall, and the amount
        /// actually added is returned.
        /// </summary>
        public int Credit(long eventId, int before, int after, int expectedMax = 0)
        {
            if (eventId == 0 || before < 0 || after < 0)
            {
                Rejected++;
                return 0;
            }
            if (events.Contains(eventId))
            {
                Duplicates++;
                return 0;
            }
            Remember(eventId);
            long gained = (long)after - before;
            if (gained <= 0)
            {
                Rejected++;
                return 0;
            }
            if (expectedMax > 0 && gained > expectedMax)
            {
                gained = expectedMax;
            }
            long total = Math.Min(int.MaxValue, Credited + gained);
            int added = (int)(total - Credited);
            Credited = (int)total;
            return added;
        }

        public void Reject(long eventId)
        {
            Rejected++;
            if (eventId != 0 && !events.Contains(eventId))
            {
                Remember(eventId);
            }
        }

        private void Remember(long id)
        {
            events.Add(id);
            order.Enqueue(id);
            // The queue keeps arrival order, so the oldest ids leave the set first.
            while (order.Count > EventMemory)
            {
                events.Remove(order.Dequeue());
            }
        }

        public static DungeonLootLedger Restore(int baseline, int needed, int credited)
        {
            return new DungeonLootLedger(baseline, needed, credited);
        }
    }
}
