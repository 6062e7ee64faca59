namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Which chest sort categories hold items, as opposed to None, SortMe and Unlabeled.</summary>
    public static class ChestSortCategories
    {
        /// <summary>True for Weapon through Other: the categories an item can belong to.</summary>
        public static bool IsItem(ChestSortCategory category)
            => category >= ChestSortCategory.Weapon && category <= ChestSortCategory.Other;
    }
}
