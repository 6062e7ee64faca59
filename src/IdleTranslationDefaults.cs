using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Default Russian and English strings for the idle statuses, idle explanations, background
    // chat, day summaries and alarms.
    internal static class IdleTranslationDefaults
    {
        internal static void Register()
        {
            foreach (IdleTexts.Entry entry in IdleTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
