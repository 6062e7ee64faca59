using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The Core tables that callers look up inline (by key, at the moment they speak) and that no
    /// other defaults class registers: the home-haul lines, the Plains outing notes and the group
    /// fight lines. Registered last, so the saved templates hold them too.
    /// </summary>
    internal static class InlineTextTranslationDefaults
    {
        internal static void Register()
        {
            foreach (HaulHomeTexts.Entry entry in HaulHomeTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            foreach (PlainsTexts.Row row in PlainsTexts.All())
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
            foreach (var line in GroupFightTexts.All())
                CompanionLocalization.RegisterDefaults(line.Key, line.Ru, line.En);
        }
    }
}
