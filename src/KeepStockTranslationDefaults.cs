/*
 * Registers the Russian and English default of every keep-stock text with the companion's
 * localization.
 */
namespace Altarex.Valheim.LivingCompanion;

internal static class KeepStockTranslationDefaults
{
    internal static void Register()
    {
        foreach (Core.KeepStockTexts.Entry entry in Core.KeepStockTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
