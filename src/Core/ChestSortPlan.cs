using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What one sort will do: the moves, the chests to tidy, the categories given, and what it left.</summary>
    public sealed class ChestSortPlan
    {
        public IReadOnlyList<ChestSortMove> Moves { get; }
        public IReadOnlyList<string> Tidy { get; }
        public IReadOnlyList<ChestSortAssignment> Assignments { get; }
        public IReadOnlyDictionary<string, ChestSortSkip> Skipped { get; }
        /// <summary>Units still in a chest of another category after the plan.</summary>
        public int Unplaced { get; }
        /// <summary>The input could not be planned at all (too many chests, a bad key, a bad budget).</summary>
        public bool Refused { get; }
        public IReadOnlyList<ChestSortLeft> SortMeLeft { get; }
        /// <summary>Stations near the chests, not size alone, had to decide a destination.</summary>
        public bool ByStations { get; }

        public bool Empty => Moves.Count == 0 && Tidy.Count == 0;

        public int ChestsTouched => Moves.SelectMany(m => new[] { m.From, m.To }).Distinct(StringComparer.Ordinal).Count();

        public ChestSortPlan(IReadOnlyList<ChestSortMove> moves, IReadOnlyList<string> tidy, IReadOnlyList<ChestSortAssignment> assignments,
            IReadOnlyDictionary<string, ChestSortSkip> skipped, int unplaced, bool refused, IReadOnlyList<ChestSortLeft> sortMeLeft, bool byStations)
        {
            Moves = moves; Tidy = tidy; Assignments = assignments; Skipped = skipped; Unplaced = unplaced;
            Refused = refused; SortMeLeft = sortMeLeft; ByStations = byStations;
        }

        /// <summary>A plan that moves nothing; refused when the input itself was not acceptable.</summary>
        public static ChestSortPlan None(bool refused)
            => new ChestSortPlan(new List<ChestSortMove>(), new List<string>(), new List<ChestSortAssignment>(),
                new Dictionary<string, ChestSortSkip>(StringComparer.Ordinal), 0, refused, new List<ChestSortLeft>(), false);
    }
}
