/*
 * Registers Russian and English default texts with CompanionLocalization for four text tables:
 * gather limits, base logistics, mining and silver dowsing. Each entry supplies its key and both
 * texts.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class GatherLimitTranslationDefaults
    {
        internal static void Register()
        {
            foreach (var entry in GatherLimitTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }

            foreach (var entry in BaseLogisticsTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }

            foreach (var entry in MiningTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }

            // SilverDowsingTexts hands out its entries through a method call; the other three
            // tables expose theirs as members.
            foreach (var entry in SilverDowsingTexts.All())
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
