using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A tidy layout of one chest: the placements, the lines merged away, and whether it fits.</summary>
    public sealed class ChestSortArrangement
    {
        public IReadOnlyList<ChestSortPlacement> Placements { get; }
        public IReadOnlyList<int> Removed { get; }
        public bool Fits { get; }

        public ChestSortArrangement(IReadOnlyList<ChestSortPlacement> placements, IReadOnlyList<int> removed, bool fits)
        {
            Placements = placements; Removed = removed; Fits = fits;
        }
    }
}
