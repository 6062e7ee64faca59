using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>The skill cost of a companion's death, as pure arithmetic over the
    /// character's own skill journal so the cost is testable without the game.</summary>
    public static class DeathSkillPenalty
    {
        /// <summary>Whether a companion keeps his skills. Gated so a test can still ask what
        /// the raw journal arithmetic does.</summary>
        public const bool CompanionKeepsSkills = true;

        /// <summary>A companion's decision: always kept.</summary>
        public static DeathSkillDecision ForCompanion(double secondsSincePreviousDeath = double.NaN)
        {
            // Kept with factor 0, so Changes is false and Apply returns the journal untouched.
            return new DeathSkillDecision { Kind = DeathSkillLoss.Kept, Factor = 0f, SecondsSincePreviousDeath = secondsSincePreviousDeath };
        }

        /// <summary>Whether a decision writes a penalty at all. An unchanged decision keeps the
        /// same journal revision.</summary>
        public static bool Changes(in DeathSkillDecision decision)
            => decision.Kind == DeathSkillLoss.Lower || decision.Kind == DeathSkillLoss.Reset;

        public static DeathSkillDecision Decide(in DeathSkillFacts f)
        {
            var d = new DeathSkillDecision { SecondsSincePreviousDeath = f.SecondsSincePreviousDeath };
            // The reset key wins before any setting is checked, even an invalid one.
            if (f.SkillsResetKey) { d.Kind = DeathSkillLoss.Reset; d.Factor = 1f; return d; }
            // Any NaN, infinite or out-of-range setting gives Unknown. Changes is false for
            // Unknown, so nothing is applied.
            if (!Finite(f.HardDeathCooldown) || f.HardDeathCooldown < 0f
                || !Finite(f.DeathLowerFactor) || f.DeathLowerFactor < 0f || f.DeathLowerFactor > 1f
                || !Finite(f.ReductionRate) || f.ReductionRate < 0f) { d.Kind = DeathSkillLoss.Unknown; return d; }
            // Soft when the clock was read and is short; an unset clock gives Lower.
            if (!double.IsNaN(f.SecondsSincePreviousDeath) && f.SecondsSincePreviousDeath >= 0d
                && f.SecondsSincePreviousDeath <= f.HardDeathCooldown) { d.Kind = DeathSkillLoss.Soft; return d; }
            // For example, factor 0.25 and rate 0.4 give 0.1, clamped to 0..1.
            d.Kind = DeathSkillLoss.Lower;
            d.Factor = (float)Math.Max(0d, Math.Min(1d, f.DeathLowerFactor * f.ReductionRate));
            return d;
        }

        /// <summary>Newest earlier death of OUR companion; NaN when none.</summary>
        public static double SecondsSincePrevious(IReadOnlyList<DeathIncident> incidents, DeathIncident incident)
        {
            if (incidents == null || incident == null) return double.NaN;
            double best = double.NaN;
            foreach (var other in incidents)
            {
                // Skips the incident itself and records without an NpcId.
                if (other == null || other.Id == incident.Id) continue;
                if (other.NpcId.Length == 0 || other.NpcId != incident.NpcId) continue;
                // Later deaths are ignored. One at the same second gives 0, which Decide treats as
                // soft.
                if (other.WorldSeconds > incident.WorldSeconds) continue;
                var delta = incident.WorldSeconds - other.WorldSeconds;
                if (double.IsNaN(best) || delta < best) best = delta;
            }
            return best;
        }

        /// <summary>The records, scaled and clamped to 0..100 on the character's own skills. A kept
        /// death returns the same journal; a changed one bumps the revision by one.</summary>
        public static Altarex.Valheim.LivingCompanion.Core.SkillProgression.SkillJournal Apply(
            Altarex.Valheim.LivingCompanion.Core.SkillProgression.SkillJournal journal, DeathSkillDecision decision)
        {
            if (journal == null) throw new ArgumentNullException("journal");
            // Kept, Soft and Unknown return the same instance, not a copy.
            if (!Changes(in decision)) return journal;
            var records = new List<Altarex.Valheim.LivingCompanion.Core.SkillProgression.SkillProgress>();
            if (decision.Kind == DeathSkillLoss.Lower)
            {
                foreach (var r in journal.Records)
                {
                    // Level 50 with factor 0.1 becomes 45.
                    var after = r.Level - r.Level * decision.Factor;
                    records.Add(new Altarex.Valheim.LivingCompanion.Core.SkillProgression.SkillProgress(
                        r.Type, (float)Math.Max(0d, Math.Min(100d, (double)after)), 0f));
                }
            }
            // Reset leaves no records.
            return new Altarex.Valheim.LivingCompanion.Core.SkillProgression.SkillJournal
            {
                WorldUid = journal.WorldUid, NpcId = journal.NpcId,
                Revision = journal.Revision == long.MaxValue ? journal.Revision : journal.Revision + 1L,
                Records = records.ToArray(), VerifiedOperations = (string[])journal.VerifiedOperations.Clone(),
            };
        }

        public static float TotalLevels(Altarex.Valheim.LivingCompanion.Core.SkillProgression.SkillJournal journal)
        {
            float total = 0f;
            if (journal != null) foreach (var r in journal.Records) total += r.Level;
            return total;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
