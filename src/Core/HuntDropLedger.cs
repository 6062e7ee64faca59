using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Ledger of what the hunt's kills were seen to yield: of the units a creature dies with,
    /// how many were actually picked up from the ground.
    /// </summary>
    public sealed class HuntDropLedger
    {
        public int Kills { get; private set; }
        public int PickupsAccepted { get; private set; }
        public int PickupsRefused { get; private set; }

        /// <summary>Pickups whose gain exceeded the stack that was on the ground.</summary>
        public int Anomalies { get; private set; }

        readonly Dictionary<string, int> confirmed = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Confirmed units of an item; 0 when nothing is confirmed.</summary>
        public int Units(string item) {
            return string.IsNullOrEmpty(item) || !confirmed.TryGetValue(item, out int n) ? 0 : n;
        }

        public void RecordKill() {
            // The kill count stops at 1,000,000 instead of growing without end.
            if (Kills < 1000000) Kills++;
        }

        public void Reset() {
            confirmed.Clear();
            Kills = PickupsAccepted = PickupsRefused = Anomalies = 0;
        }

        /// <returns>units confirmed by this pickup — 0..stack</returns>
        public int RecordPickup(in HuntPickupResult result) {
            // Every rejected reading counts as refused and confirms nothing.
            if (!result.Attempted || string.IsNullOrEmpty(result.Item)
                || result.StackOnGround < 1
                || result.Before < 0 || result.After < 0) { PickupsRefused++; return 0; }
            // Both counts are already known to be non-negative here. Example: Before 3, After 8
            // and a stack of 4 give a gain of 5.
            long gained = (long)result.After - result.Before;
            // Nothing gained: no credit.
            if (gained <= 0) { PickupsRefused++; return 0; }
            // Continuing that example, the credit is 4, because no more than the ground stack can
            // be confirmed.
            int kind = (int)Math.Min(gained, result.StackOnGround);
            // Count above the stack on the ground: the credit clamps to the stack.
            if (gained > result.StackOnGround) Anomalies++;
            confirmed.TryGetValue(result.Item, out int already);
            // Overflow guard for long sessions.
            confirmed[result.Item] = (int)Math.Min(100000L, (long)already + kind);
            PickupsAccepted++;
            return kind;
        }
    }
}
