/*
 * Counts loose pickups during one attempt, tallied by yield reason and by bypass reason, and keeps
 * the latest reason, bypass and id. Note records a pickup, Count and Explained read the tallies,
 * and Describe renders them as one text line. Reset clears everything for the next attempt.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>
    /// Per-attempt memory of a loose pickup.
    /// </summary>
    public sealed class YieldLooseLedger {
        /// <summary>
        /// Sized for reason values 0..7 and bypass values 0..2; a value outside these ranges still
        /// counts toward Total but lands in no bucket and reads back as zero.
        /// </summary>
        private readonly int[] byReason = new int[8];
        private readonly int[] byBypass = new int[3];
        private int lastId = int.MinValue;

        public SourceYieldReason LastReason { get; private set; }
        public YieldBypassReason LastBypass { get; private set; }
        public int LastId { get { return lastId; } }
        public int Total { get; private set; }

        public void Reset() {
            Array.Clear(byReason, 0, byReason.Length);
            Array.Clear(byBypass, 0, byBypass.Length);
            lastId = int.MinValue;
            LastReason = SourceYieldReason.None;
            LastBypass = YieldBypassReason.None;
            Total = 0;
        }

        /// <summary>Repeats of the same id are refused, so several passes over one option cannot count one pickup twice.</summary>
        public bool Note(int id, SourceYieldReason reason, YieldBypassReason bypass) {
            // Only the previous id is remembered, so ids 4, 4, 7, 4 are counted three times: the
            // second 4 is refused and leaves Total unchanged, but the last one is counted.
            if (id == lastId) return false;
            lastId = id;
            LastReason = reason;
            LastBypass = bypass;
            var ri = (int)reason;
            if (ri >= 0 && ri < byReason.Length) byReason[ri]++;
            var bi = (int)bypass;
            if (bi >= 0 && bi < byBypass.Length) byBypass[bi]++;
            Total++;
            return true;
        }

        public int Count(SourceYieldReason reason) {
            var i = (int)reason;
            return i < 0 || i >= byReason.Length ? 0 : byReason[i];
        }

        public int Count(YieldBypassReason bypass) {
            var i = (int)bypass;
            return i < 0 || i >= byBypass.Length ? 0 : byBypass[i];
        }

        /// <summary>
        /// The two transient reasons plus both bypasses. <see cref="SourceYieldReason.NoToolSource"/>
        /// and <see cref="SourceYieldReason.Legacy"/> are not counted here.
        /// </summary>
        public int Explained { get {
            return Count(SourceYieldReason.OnTheWay) + Count(SourceYieldReason.QuotaTail)
                + Count(YieldBypassReason.Terminal) + Count(YieldBypassReason.Stall);
        } }

        public string Describe() {
            // The bypass suffix is added only when the last bypass's numeric value is non-zero,
            // using the names from YieldPriorityGateRules.
            return "loose=" + Total
                + " onWay=" + Count(SourceYieldReason.OnTheWay)
                + " lastUnits=" + Count(SourceYieldReason.QuotaTail)
                + " noToolSource=" + Count(SourceYieldReason.NoToolSource)
                + " betterScore=" + Count(SourceYieldReason.BetterScore)
                + " legacy=" + Count(SourceYieldReason.Legacy)
                + " hold=" + Count(SourceYieldReason.Hold)
                + " bypassTerminal=" + Count(YieldBypassReason.Terminal)
                + " bypassStall=" + Count(YieldBypassReason.Stall)
                + " last=" + LastReason + ((byte)LastBypass == 0 ? "" : "/" + YieldPriorityGateRules.Name(LastBypass));
        }
    }
}
