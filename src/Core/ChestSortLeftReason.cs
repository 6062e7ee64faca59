namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why items stayed in a sort-me chest.</summary>
    public enum ChestSortLeftReason : byte
    {
        NoChest,
        Full,
        NoRight
    }
}
