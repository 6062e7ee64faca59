namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What came of an offering at an altar: whether the altar was called at all, whether it took
    /// the stock (the altar's own answer), and why.
    /// </summary>
    public struct BossOfferResult
    {
        public bool Called;
        public bool StockReturned;
        public string Reason;
    }
}
