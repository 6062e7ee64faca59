using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The order in which keep-stock lines are offered to the work chooser.</summary>
    public static class KeepStockRules
    {
        /// <summary>
        /// The lines in book order (by slot, the order the commander set them); null rows are
        /// dropped and a null list reads as empty.
        /// </summary>
        public static IEnumerable<KeepStockLine> Ordered(IEnumerable<KeepStockLine> lines)
        {
            if (lines == null) return Enumerable.Empty<KeepStockLine>();
            return lines.Where(l => l != null).OrderBy(l => l.Slot).ToList();
        }
    }
}
