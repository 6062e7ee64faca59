/*
 * Registers the Ru and En text of every ResourceSourceText entry as localization defaults under
 * its key.
 */
using Altarex.Valheim.LivingCompanion.Core.Sources;

namespace Altarex.Valheim.LivingCompanion;

internal static class SourceMemoryTranslationDefaults
{
    internal static void Register()
    {
        foreach (var entry in ResourceSourceText.All)
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
    }
}
