using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How one keep-stock item is made at home: by crafting or cooking, the units one batch
    /// yields, the inputs one batch takes, and the station with whether it is usable now.
    /// </summary>
    public sealed class KeepStockRecipe
    {
        public KeepStockMethod Method;
        public string Output = "";
        public int Yield = 1;
        public string Station = "";
        public bool StationReady;
        public List<KeyValuePair<string, int>> Inputs = new List<KeyValuePair<string, int>>();
    }
}
