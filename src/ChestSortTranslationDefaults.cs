/*
 * Registers each chest-sort text entry's key, with its Russian and English defaults, in the
 * companion's localization.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

internal static class ChestSortTranslationDefaults
{
    internal static void Register()
    {
        foreach (GatherLimitTexts.Entry entry in ChestSortTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
