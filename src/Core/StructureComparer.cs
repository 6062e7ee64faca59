/*
 * Compare walks the observations in order and adds exactly one entry per observation, looking up
 * the model's result by id. Report pieces with no observation therefore produce no entry. Judge
 * gives a verdict from a single observation alone, using the same StructureValidator margin rule
 * as the care planner's weakness test.
 */
using System;
using System.Collections.Generic;

// The comparison campaign's referee.  It reads a StructureReport and
// the structure as the game holds it, piece by piece, and records
// where the two disagree.

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class StructureComparer
    {
        public const float DefaultRelativeTolerance = 0.05f;
        public const float DefaultAbsoluteTolerance = 0.5f;

        public static StructureComparison Compare(StructureReport report, IEnumerable<StructureObservation> observations,
            float relativeTolerance = DefaultRelativeTolerance, float absoluteTolerance = DefaultAbsoluteTolerance)
        {
            var result = new StructureComparison();

            foreach (var observation in observations)
            {
                var entry = new StructureComparisonEntry
                {
                    Id = observation.Id,
                    GameSupport = observation.Support
                };

                // Result is a linear search, so the comparison costs pieces times observations. If
                // two results share an id, the first one is used.
                var piece = report.Result(observation.Id);

                // Missing covers both a piece the model lacks and one the game no longer has.
                // ModelSupport stays 0 in that case.
                if (piece == null || !observation.Present)
                {
                    entry.Outcome = StructureComparisonOutcome.Missing;
                    result.Entries.Add(entry);
                    continue;
                }

                entry.ModelSupport = piece.Support;

                // Destroyed is checked before the model's verdict, so a destroyed piece reports
                // GameDestroyed whatever the model predicted.
                if (observation.Destroyed)
                {
                    entry.Outcome = StructureComparisonOutcome.GameDestroyed;
                    result.Entries.Add(entry);
                    continue;
                }

                // When the model predicts collapse, it matches if the game has no support reading,
                // or a reading below a positive minimum. Otherwise the model was stricter than the
                // game.
                if (piece.Verdict == StructureVerdict.Collapses)
                {
                    entry.Outcome = !observation.HaveSupport
                        || (observation.MinSupport > 0.0f && observation.Support < observation.MinSupport)
                        ? StructureComparisonOutcome.Match
                        : StructureComparisonOutcome.ModelStricter;
                    result.Entries.Add(entry);
                    continue;
                }

                // Takes the larger of the absolute tolerance and the relative tolerance scaled by
                // the larger magnitude. With the defaults, model 20 and game 21 give max(0.5, 0.05
                // × 21) = 1.05, so the delta of 1 is a Match.
                var tolerance = Math.Max(absoluteTolerance, relativeTolerance * Math.Max(Math.Abs(piece.Support), Math.Abs(observation.Support)));
                var delta = observation.Support - piece.Support;

                // Outside tolerance, a game reading below the model's, or no reading at all, means
                // the game is stricter. A game reading above the model's means the model is
                // stricter.
                entry.Outcome = Math.Abs(delta) <= tolerance && observation.HaveSupport
                    ? StructureComparisonOutcome.Match
                    : (delta < 0.0f || !observation.HaveSupport
                        ? StructureComparisonOutcome.GameStricter
                        : StructureComparisonOutcome.ModelStricter);
                result.Entries.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// Null, absent and destroyed observations collapse, and so does one with no reading or
        /// with support below MinSupport. With a positive MinSupport that is met, support short of
        /// StructureValidator.RequiredSupport for the normalized margin gives Unsafe. The epsilon
        /// absorbs float rounding.
        /// </summary>
        public static StructureVerdict Judge(StructureObservation observation, float margin)
        {
            const float epsilon = 0.000001f;

            if (observation == null || !observation.Present || observation.Destroyed)
            {
                return StructureVerdict.Collapses;
            }

            margin = StructureValidator.NormalizeMargin(margin);

            if (!observation.HaveSupport || observation.Support < observation.MinSupport)
            {
                return StructureVerdict.Collapses;
            }

            if (observation.MinSupport > 0.0f
                && observation.Support + epsilon < StructureValidator.RequiredSupport(margin, observation.MinSupport, observation.MaxSupport))
            {
                return StructureVerdict.Unsafe;
            }

            return StructureVerdict.Stable;
        }
    }
}
