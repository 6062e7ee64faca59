/*
 * Registers the Russian and English default text of each ForestryTexts entry under its key with
 * CompanionLocalization.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class ForestryTranslationDefaults
    {
        internal static void Register()
        {
            foreach (ForestryTexts.Entry entry in ForestryTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
