namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Whether a counted pen has room for one more animal: open, full at the stock maximum, or at the owner's cap.</summary>
    public enum BreedVerdict
    {
        Open,
        StockCap,
        OwnerCap,
    }
}
