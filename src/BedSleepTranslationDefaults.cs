using Altarex.Valheim.LivingCompanion.Core.BedSleep;

namespace Altarex.Valheim.LivingCompanion
{
    // Registers the ru + en defaults for every bed sleep text key.
    internal static class BedSleepTranslationDefaults
    {
        /// <summary>
        /// Each entry in BedSleepTexts.All registers its ru and en defaults; a key outside All gets
        /// none here.
        /// </summary>
        internal static void Register()
        {
            foreach (global::Altarex.Valheim.LivingCompanion.Core.BedSleep.BedSleepTexts.Entry
                entry in global::Altarex.Valheim.LivingCompanion.Core.BedSleep.BedSleepTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
