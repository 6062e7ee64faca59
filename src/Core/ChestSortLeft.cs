namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Units of one category left in a sort-me chest, and why.</summary>
    public sealed class ChestSortLeft
    {
        public ChestSortCategory Category { get; }
        public ChestSortLeftReason Reason { get; }
        public int Units { get; }

        /// <summary>Names the leftover for the nag that tells each one once, e.g. "Full:Weapon".</summary>
        public string Key => Reason + ":" + Category;

        public ChestSortLeft(ChestSortCategory category, ChestSortLeftReason reason, int units)
        {
            Category = category; Reason = reason; Units = units;
        }
    }
}
