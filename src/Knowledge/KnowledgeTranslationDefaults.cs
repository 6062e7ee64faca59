/*
 * Registers the Russian and English default of every KnowledgeTexts entry with
 * CompanionLocalization.
 */
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Knowledge
{
    internal static class KnowledgeTranslationDefaults
    {
        internal static void Register()
        {
            foreach (var entry in KnowledgeTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
