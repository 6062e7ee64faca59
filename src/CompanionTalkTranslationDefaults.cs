using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Переводимые строки «Разговора» в переводимом слое на месте игры.
    /// </summary>
    internal static class CompanionTalkTranslationDefaults
    {
        /// <summary>
        /// Registers the Russian and English default for every entry in CompanionTalkTexts.All.
        /// </summary>
        internal static void Register()
        {
            foreach (CompanionTalkTexts.Entry entry in CompanionTalkTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
