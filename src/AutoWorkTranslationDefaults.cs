/*
 * Registers fallback strings for autonomous work by walking two text tables, adding one
 * base-rounds notice by hand and then calling four other registrars, so a single call to Register
 * covers all of them.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Default Russian and English strings for the autonomous-work announcements and the base
    // upkeep rows, so a companion speaks with no language file installed.
    internal static class AutoWorkTranslationDefaults
    {
        internal static void Register()
        {
            foreach (AutonomousWorkTexts.Entry entry in AutonomousWorkTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            foreach (BaseUpkeepTexts.Entry entry in BaseUpkeepTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            // This notice is registered outside the tables, with the Russian text first and the
            // English second, the same order in which the table entries pass Ru and En.
            CompanionLocalization.RegisterDefaults("autowork.notice.baserounds",
                "Теперь я сам поддерживаю огонь и печи дома из сундуков, из которых мне можно брать. " +
                "Не хочешь — скажи «не трогай этот сундук» или выключи [Autonomy] BaseRounds.",
                "From now on I keep the fires and furnaces at home going myself, with what the chests I may take from hold. " +
                "If you do not want that, say \"do not touch this chest\" or switch off [Autonomy] BaseRounds.");
            // The nested registrars run only after this file's own keys are in place.
            IdleTranslationDefaults.Register();
            ForestryTranslationDefaults.Register();
            KeepStockTranslationDefaults.Register();
            WorkAdvisorTranslationDefaults.Register();
        }
    }
}
