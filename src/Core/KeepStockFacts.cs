using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What one keep-stock order is planned from: the order and its slot, the stock counted
    /// (and whether the count is complete), the recipe at home, whether a chest takes the
    /// product, the right to cook, and how much of an input the Take chests may spend.
    /// </summary>
    public struct KeepStockFacts
    {
        public KeepStockOrder Order;
        public int Slot;
        public bool StockKnown;
        public int Stock;
        public KeepStockRecipe Recipe;
        public bool DepositChest;
        public bool CookRight;
        public Func<string, int> Spendable;
    }
}
