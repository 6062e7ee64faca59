namespace Altarex.Valheim.LivingCompanion;
using Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Registers the bilingual charcoal texts from Core as localization defaults.
/// </summary>
internal static class CharcoalTranslationDefaults
{
    internal static void Register()
    {
        // Each key gets its Russian and English text as defaults, passed in that order.
        foreach (var entry in CharcoalTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
