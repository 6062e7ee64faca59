using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One stack in a chest as the sort planner sees it.</summary>
    public sealed class ChestSortItem
    {
        public string Prefab = "";
        public string Name = "";
        public int Quality;
        public string Variant = "";
        public int Stack;
        public int MaxStack = 1;
        public int X;
        public int Y;
        public ChestSortCategory Category;
        /// <summary>Never moved or restacked: quest items, worn gear, over-full stacks.</summary>
        public bool Immovable;

        /// <summary>Prefab, quality and variant: stacks with the same id merge.</summary>
        public string Id => Prefab + "|" + Quality.ToString(CultureInfo.InvariantCulture) + "|" + Variant;

        /// <summary>A stack the planner can reason about: a prefab, a positive stack and stack size, no negative quality.</summary>
        public bool Valid => ChestSortBudget.Key(Prefab) && Name != null && Variant != null
            && Quality >= 0 && Stack >= 1 && MaxStack >= 1;
    }
}
