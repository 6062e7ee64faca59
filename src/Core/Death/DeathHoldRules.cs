using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// What keeps a dead companion's body in the world instead of letting the death finish. The
    /// holds that block are an unproved saved state (state, survival, skills), an unwritten
    /// incident, and a journal with items in flight (economy, smelting, building, station
    /// building); the rest (memories, receipts, bookkeeping) go with the body. A blocked death
    /// retries with a growing delay; the commander may release it.
    /// </summary>
    public static class DeathHoldRules
    {
        public const DeathHold StateHolds = DeathHold.StateNotReady | DeathHold.StateDamaged | DeathHold.SurvivalFailed | DeathHold.Skills;
        public const DeathHold JournalHolds = DeathHold.EconomyJournal | DeathHold.SmeltJournal | DeathHold.BuildingJournal | DeathHold.StationBuildJournal;
        public const DeathHold BlockingHolds = StateHolds | DeathHold.IncidentJournal | JournalHolds;

        /// <summary>First retry delay in seconds; it doubles with each attempt up to the cap.</summary>
        public const double FirstRetrySeconds = 5.0;
        public const double MaximumRetrySeconds = 300.0;

        private static readonly DeathHold[] All = (DeathHold[])Enum.GetValues(typeof(DeathHold));
        private static readonly int KnownBits = KnownMask();

        private static int KnownMask()
        {
            int mask = 0;
            foreach (DeathHold h in All) mask |= (int)h;
            return mask;
        }

        /// <summary>The holds that keep the body; the others go with it.</summary>
        public static DeathHold Blocking(DeathHold holds) => holds & BlockingHolds;

        /// <summary>
        /// Nothing blocking finishes the death. Unreleased, an unproved state (or an unwritten
        /// incident) retains the state, else a journal in flight retains the journal. Released by
        /// the commander, the body is archived with its items, unless its state is unproved: an
        /// unproved state cannot stand behind an archive, so the death is let go.
        /// </summary>
        public static DeathHoldVerdict Decide(DeathHold holds, bool releaseApproved)
        {
            DeathHold blocking = Blocking(holds);
            if (blocking == DeathHold.None) return DeathHoldVerdict.Finish;
            bool state = (blocking & StateHolds) != 0;
            if (releaseApproved) return state ? DeathHoldVerdict.Release : DeathHoldVerdict.Archive;
            if (state || (blocking & DeathHold.IncidentJournal) != 0) return DeathHoldVerdict.RetainState;
            return DeathHoldVerdict.RetainJournal;
        }

        /// <summary>The commander hears of a held death only when a reason is new to what was told.</summary>
        public static bool ShouldTell(DeathHold told, DeathHold blocking, int attempts)
            => blocking != DeathHold.None && (blocking & ~told) != DeathHold.None;

        /// <summary>The stored value read back; bits no hold has are dropped.</summary>
        public static DeathHold FromStored(int stored) => stored <= 0 ? DeathHold.None : (DeathHold)(stored & KnownBits);

        /// <summary>The names of the holds set, in the order of their values.</summary>
        public static IEnumerable<string> Names(DeathHold holds)
        {
            var names = new List<string>();
            foreach (DeathHold h in All)
                if (h != DeathHold.None && (holds & h) == h) names.Add(h.ToString());
            return names;
        }

        /// <summary>Seconds before the next try to finish a held death: 5, 10, 20... up to 300.</summary>
        public static double RetryDelaySeconds(int attempts)
        {
            if (attempts <= 0) return FirstRetrySeconds;
            if (attempts >= 16) return MaximumRetrySeconds;
            return Math.Min(MaximumRetrySeconds, FirstRetrySeconds * (1 << attempts));
        }

        /// <summary>
        /// A part prepared, paid or placed but not yet confirmed may still have items on the way;
        /// a planned, confirmed, existing, lost or preview part has none.
        /// </summary>
        public static bool BuildPartMayMoveItems(BuildingPartStatus status)
            => status == BuildingPartStatus.Prepared || status == BuildingPartStatus.Paid || status == BuildingPartStatus.Placed;
    }
}
