using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Registers the fishing text catalog as localization defaults.
    /// </summary>
    internal static class FishingTranslationDefaults
    {
        /// <summary>
        /// Registers Russian and English defaults for every fishing text key.
        /// </summary>
        internal static void Register()
        {
            foreach (FishingTexts.Entry entry in FishingTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
