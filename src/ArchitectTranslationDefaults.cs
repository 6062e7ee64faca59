using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Registers the built-in Russian and English strings of the architect's texts.</summary>
    internal static class ArchitectTranslationDefaults
    {
        /// <summary>
        /// Each entry is registered as key, Russian text, English text, in that order.
        /// </summary>
        internal static void Register()
        {
            foreach (ArchTexts.Entry entry in ArchTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
