/*
 * Registers the Russian and English defaults of each PermissionsViewTexts.All entry with
 * CompanionLocalization, under that entry's key.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

internal static class PermissionsTranslationDefaults
{
    internal static void Register()
    {
        foreach (PermissionsViewTexts.Entry entry in PermissionsViewTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
