/*
 * Registers each SmeltTexts entry as a localization default under its key, with Russian and
 * English text.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class SmelterTranslationDefaults
    {
        internal static void Register()
        {
            foreach (SmeltTexts.Entry entry in SmeltTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
