namespace Altarex.Valheim.LivingCompanion.Core
{
    // One installed recipe as run data: which machine smelts which ore into which
    // item, and what the machine spends on fuel for a unit when it does (0 for a
    // pure input).
    public sealed class SmeltRecipeHint
    {
        public string Machine = "";        // crafting station name
        public string Ore = "";            // input item
        public string Output = "";         // created item
        public string FuelItem = "";       // what the machine burns for this conversion
        public int FuelPerProduct;

        /// <summary>
        /// Fuel fields are not checked, so a recipe with an empty FuelItem and zero FuelPerProduct
        /// is still valid.
        /// </summary>
        public bool Valid
        {
            get
            {
                return Machine.Length > 0 && Ore.Length > 0 && Output.Length > 0;
            }
        }
    }
}
