using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

// Registers the Russian and English defaults for the companion's resting lines.
internal static class SitTranslationDefaults
{
    /// <summary>
    /// Tables register in order: SitTexts, SitSeatTexts, then RecoveryFireTexts. Each entry passes
    /// its key, then Russian before English.
    /// </summary>
    internal static void Register()
    {
        foreach (var entry in SitTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }

        // The idle-seat walk lines get the same treatment.
        foreach (var entry in SitSeatTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }

        // And the recovery fire lines.
        foreach (var entry in RecoveryFireTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
