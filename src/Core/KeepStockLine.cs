using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One read keep-stock order: the item and its target, the stock counted, how it is restored,
    /// what stands in the way (<see cref="Need"/>), and, when nothing does, the batches and units
    /// one run makes from which inputs. <see cref="Short"/> names the input that limits or blocks
    /// the run, with what the Take chests hold of it and what one batch needs.
    /// </summary>
    public sealed class KeepStockLine
    {
        /// <summary>The order's place in the book; the work lane is slot + 1.</summary>
        public int Slot;
        public string Item = "";
        public string Name = "";
        public int Target;
        public int Stock;
        public KeepStockMethod Method;
        public KeepStockNeed Need;
        public int Batches;
        public int Units;
        public IReadOnlyList<KeyValuePair<string, int>> Inputs = Array.Empty<KeyValuePair<string, int>>();
        public string Short = "";
        public string ShortName = "";
        public int ShortHave;
        public int ShortPerBatch;
        public string Station = "";
    }
}
