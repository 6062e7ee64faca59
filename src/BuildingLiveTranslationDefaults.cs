namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Registers the built-in Russian and English strings of the building controller live texts.</summary>
    internal static class BuildingLiveTranslationDefaults
    {
        /// <summary>
        /// Item1 is the key, Item2 the Russian and Item3 the English text, matching the table's row
        /// order.
        /// </summary>
        internal static void Register()
        {
            foreach (var entry in BuildingLiveText.Table.Rows)
            {
                CompanionLocalization.RegisterDefaults(entry.Item1, entry.Item2, entry.Item3);
            }
        }
    }
}
