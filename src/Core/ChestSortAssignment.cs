namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The category a chest was given by the plan, and what decided it.</summary>
    public sealed class ChestSortAssignment
    {
        public string Key { get; }
        public ChestSortCategory Category { get; }
        public ChestSortSource Source { get; }

        public ChestSortAssignment(string key, ChestSortCategory category, ChestSortSource source)
        {
            Key = key; Category = category; Source = source;
        }
    }
}
