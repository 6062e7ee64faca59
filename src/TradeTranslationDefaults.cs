/*
 * Walks three text tables in turn, the runtime trade lines, the plan lines and the trip lines, and
 * passes each tuple's key, Russian text and English text to RegisterDefaults.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Registers the trade, trade-plan and trade-trip lines as translation defaults.
    internal static class TradeTranslationDefaults
    {
        internal static void Register()
        {
            // Each table is registered only after the one before it is finished.
            foreach ((string key, string ru, string en) in TradeRuntimeTexts.All)
            {
                CompanionLocalization.RegisterDefaults(key, ru, en);
            }
            foreach ((string key, string ru, string en) in TradePlanTexts.All)
            {
                CompanionLocalization.RegisterDefaults(key, ru, en);
            }
            foreach ((string key, string ru, string en) in TradeTripTexts.All)
            {
                CompanionLocalization.RegisterDefaults(key, ru, en);
            }
        }
    }
}
