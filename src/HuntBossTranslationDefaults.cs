/*
 * Registers the Russian and English default strings for every hunt-boss text and Plains text with
 * the companion localization.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

internal static class HuntBossTranslationDefaults
{
    internal static void Register()
    {
        foreach (HuntBossText text in HuntBossTexts.All())
        {
            CompanionLocalization.RegisterDefaults(text.Key, text.Ru, text.En);
        }
        foreach (PlainsTexts.Row text in PlainsTexts.All())
        {
            CompanionLocalization.RegisterDefaults(text.Key, text.Ru, text.En);
        }
    }
}
