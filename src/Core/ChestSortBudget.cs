namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The limits of a chest sort: what a chest or prefab key may look like and how many slots units take.</summary>
    public static class ChestSortBudget
    {
        public const int MaximumKeyCharacters = 64;

        /// <summary>
        /// A usable key: 1 to 64 characters and none of the separators the ledger and the labels
        /// are written with ('|' and ';').
        /// </summary>
        public static bool Key(string key)
            => !string.IsNullOrEmpty(key) && key.Length <= MaximumKeyCharacters
               && key.IndexOf('|') < 0 && key.IndexOf(';') < 0;

        /// <summary>Slots that units take in stacks of maxStack: 45 units of 20 take 3. None for no units.</summary>
        public static int Slots(int units, int maxStack)
        {
            if (units <= 0) return 0;
            if (maxStack < 1) return units;
            return (int)(((long)units + maxStack - 1) / maxStack);
        }
    }
}
