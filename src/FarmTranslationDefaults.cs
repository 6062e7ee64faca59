/*
 * Hands every entry of the three farm text catalogs to CompanionLocalization as default
 * translations, passing its Key, Ru and En strings.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Registers the farm text catalogs as localization defaults.
    /// </summary>
    internal static class FarmTranslationDefaults
    {
        /// <summary>
        /// The status and management catalogs reuse the FarmTexts.Entry type.
        /// </summary>
        internal static void Register()
        {
            foreach (FarmTexts.Entry entry in FarmTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            foreach (FarmTexts.Entry entry in FarmStatusTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            foreach (FarmTexts.Entry entry in FarmManagementTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
