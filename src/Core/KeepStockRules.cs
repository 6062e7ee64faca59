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

        /// <summary>
        /// Batches one run can make after supply, judged only on what arrived above the pack's own
        /// count before it (<paramref name="kept"/>), so the pack's stock is never spent: the
        /// fewest batches any input allows, never above <paramref name="planned"/> nor below 0.
        /// </summary>
        public static int BatchesAfterSupply(IReadOnlyDictionary<string, int> perBatch,
            System.Func<string, int> count, IReadOnlyDictionary<string, int> kept, int planned)
        {
            int batches = System.Math.Max(0, planned);
            if (perBatch == null || count == null) return 0;
            foreach (var input in perBatch)
            {
                if (input.Value <= 0) continue;
                int before = kept != null && kept.TryGetValue(input.Key, out int k) ? k : 0;
                int arrived = System.Math.Max(0, count(input.Key) - before);
                batches = System.Math.Min(batches, arrived / input.Value);
            }
            return batches;
        }

        /// <summary>
        /// The line of one order: full, unknown stock, no recipe, no usable station, no right to
        /// cook, no chest for the product, or no input; else how many batches (and units) one run
        /// makes to reach the target, as far as the spendable inputs go. Short names the input
        /// that limits (or blocks) the run.
        /// </summary>
        public static KeepStockLine Plan(KeepStockFacts f)
        {
            KeepStockOrder o = f.Order ?? new KeepStockOrder();
            var line = new KeepStockLine { Slot = f.Slot, Item = o.Item ?? "", Name = o.Item ?? "", Target = o.Target, Stock = f.Stock, Method = o.Method };
            KeepStockRecipe r = f.Recipe;
            if (r != null) line.Station = r.Station ?? "";
            if (!f.StockKnown) { line.Need = KeepStockNeed.Unknown; return line; }
            if (f.Stock >= o.Target) { line.Need = KeepStockNeed.Full; return line; }
            if (r == null || r.Inputs.Count == 0) { line.Need = KeepStockNeed.NoRecipe; return line; }
            if (!r.StationReady) { line.Need = KeepStockNeed.NoStation; return line; }
            if (o.Method == KeepStockMethod.Cook && !f.CookRight) { line.Need = KeepStockNeed.NoCookRight; return line; }
            if (!f.DepositChest) { line.Need = KeepStockNeed.NoChest; return line; }

            int yield = System.Math.Max(1, r.Yield);
            int wanted = (o.Target - System.Math.Max(0, f.Stock) + yield - 1) / yield;
            int batches = wanted;
            foreach (var input in r.Inputs)
            {
                if (input.Value <= 0) continue;
                int have = System.Math.Max(0, f.Spendable != null ? f.Spendable(input.Key) : 0);
                int possible = have / input.Value;
                if (possible < batches)
                {
                    batches = possible;
                    line.Short = input.Key;
                    line.ShortHave = have;
                    line.ShortPerBatch = input.Value;
                }
            }
            if (batches <= 0) { line.Need = KeepStockNeed.NoInput; return line; }
            line.Need = KeepStockNeed.None;
            line.Batches = batches;
            line.Units = batches * yield;
            line.Inputs = r.Inputs.Where(p => p.Value > 0)
                .Select(p => new KeyValuePair<string, int>(p.Key, p.Value * batches)).ToList();
            return line;
        }
    }
}
