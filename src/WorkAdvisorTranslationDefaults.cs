using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Текст раздела «Сводка работы» в переводимом слое на месте игры.
    /// </summary>
    internal static class WorkAdvisorTranslationDefaults
    {
        /// <summary>
        /// Registers the Russian and English default for every entry in WorkAdvisorTexts.All.
        /// </summary>
        internal static void Register()
        {
            foreach (WorkAdvisorTexts.Entry entry in WorkAdvisorTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
