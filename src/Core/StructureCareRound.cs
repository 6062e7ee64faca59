/*
 * Holds the fixed limits of a structure-care round and the decisions about it: clamping the work
 * radius, deciding one piece's fate, and deciding whether and why a round ends. Each decision
 * tests its conditions in a fixed order and returns the first that applies, so that order decides
 * which reason is reported when several hold at once. EndOfLook maps a planner refusal to a round
 * end. The comparison types that StructureComparer fills are here too: one entry per piece, and a
 * summary over the entries.
 */
using System;

// The pure half of care: the round's fate and its end, with no game objects
// in scope.

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Pure half of structure care. Every fate and duration decision lives here, so tests can pin them down without a game loop.</summary>
    public static class StructureCareRound
    {
        public const float MinimumRadius = 8f;
        public const float MaximumRadius = 24f;
        public const float LookRadius = 10f;

        /// <summary>A round mends a structure or stops early; it never simply keeps going.</summary>
        public const double RoundSeconds = 540.0;

        /// <summary>No repair and no look for this long releases the commission.</summary>
        public const double LeaseSeconds = 15.0;

        /// <summary>Pause between looks.</summary>
        public const double LookGapSeconds = 2.5;

        /// <summary>
        /// EndOf returns Budget once the repair count reaches this.
        /// </summary>
        public const int MaximumRepairs = 40;
        public const int MaximumScanned = 2500;

        /// <summary>
        /// Fate treats health ratios at or above this as undamaged.
        /// </summary>
        public const float DamageThreshold = 0.999f;

        public const string HammerItem = "Hammer";

        /// <summary>
        /// Clamps into [8, 24]: 5 gives 8, 30 gives 24, and 12 stays 12. NaN and both infinities
        /// give 24, so even negative infinity yields the maximum.
        /// </summary>
        public static float Radius(float workRadius)
        {
            if (float.IsNaN(workRadius) || float.IsInfinity(workRadius))
            {
                return MaximumRadius;
            }

            return Math.Max(MinimumRadius, Math.Min(MaximumRadius, workRadius));
        }

        /// <summary>
        /// Ignored covers every piece not worth judging: not admitted, NaN health, health at or
        /// above 0.999, or not removable. Resting is tested before the station and ward checks, so
        /// it is reported even when access is also missing.
        /// </summary>
        public static StructureCareFate Fate(bool admitted, float healthRatio, bool removable, bool resting,
            bool needsStation, bool stationInRange, bool wardAccess)
        {
            if (!admitted || float.IsNaN(healthRatio) || healthRatio >= DamageThreshold || !removable)
            {
                return StructureCareFate.Ignored;
            }

            if (resting)
            {
                return StructureCareFate.Resting;
            }

            // A missing station matters only for pieces that need one.
            if (needsStation && !stationInRange)
            {
                return StructureCareFate.NoStation;
            }

            if (!wardAccess)
            {
                return StructureCareFate.NoAccess;
            }

            return StructureCareFate.Workable;
        }

        /// <summary>
        /// Ownership or a commander change wins over everything else. Then come permission, command
        /// change and danger, and only then time, lease and budget.
        /// </summary>
        public static StructureCareRoundEnd EndOf(bool owned, bool permitted, bool sameCommander, bool commandChanged,
            double now, double started, double leaseUntil, int repaired, bool danger)
        {
            if (!owned || !sameCommander)
            {
                return StructureCareRoundEnd.Owner;
            }

            if (!permitted)
            {
                return StructureCareRoundEnd.Right;
            }

            if (commandChanged)
            {
                return StructureCareRoundEnd.Command;
            }

            if (danger)
            {
                return StructureCareRoundEnd.Danger;
            }

            // A non-finite now or a NaN start ends the round on time. Otherwise, started at 100
            // and now at 641 gives 541 seconds, past the 540-second limit.
            if (double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(started) || now - started > RoundSeconds)
            {
                return StructureCareRoundEnd.Time;
            }

            // The comparison is strict, so now equal to leaseUntil still continues.
            if (double.IsNaN(leaseUntil) || now > leaseUntil)
            {
                return StructureCareRoundEnd.Lease;
            }

            // Budget is tested last, so a round at 40 repairs that has also run out of time
            // reports Time.
            if (repaired >= MaximumRepairs)
            {
                return StructureCareRoundEnd.Budget;
            }

            return StructureCareRoundEnd.None;
        }

        /// <summary>
        /// NoHammer, NoStamina and any refusal not listed end the round as Done, the same as
        /// NothingToRepair.
        /// </summary>
        public static StructureCareRoundEnd EndOfLook(StructureCareRefusal refusal)
        {
            switch (refusal)
            {
                case StructureCareRefusal.None: return StructureCareRoundEnd.None;
                case StructureCareRefusal.NothingToRepair: return StructureCareRoundEnd.Done;
                case StructureCareRefusal.NoPermission: return StructureCareRoundEnd.Right;
                case StructureCareRefusal.Danger: return StructureCareRoundEnd.Danger;
            }

            return StructureCareRoundEnd.Done;
        }
    }

    /// <summary>One piece compared: the model's support against the game's.</summary>
    public sealed class StructureComparisonEntry
    {
        public string Id = "";
        public float ModelSupport;
        public float GameSupport;
        public StructureComparisonOutcome Outcome;
    }

    public sealed class StructureComparison
    {
        public readonly System.Collections.Generic.List<StructureComparisonEntry> Entries =
            new System.Collections.Generic.List<StructureComparisonEntry>();

        /// <summary>
        /// An empty comparison returns false, so having no entries never counts as agreement.
        /// </summary>
        public bool AllMatch
        {
            get
            {
                foreach (var entry in Entries)
                {
                    if (entry.Outcome != StructureComparisonOutcome.Match)
                    {
                        return false;
                    }
                }

                return Entries.Count > 0;
            }
        }

        public bool AnyDestroyed
        {
            get
            {
                foreach (var entry in Entries)
                {
                    if (entry.Outcome == StructureComparisonOutcome.GameDestroyed)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
