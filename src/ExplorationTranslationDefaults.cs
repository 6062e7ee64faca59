using Altarex.Valheim.LivingCompanion.Core.Exploration;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Bilingual defaults for the mission report ([ExplorationMissionText]). Both languages are registered
    /// together.
    /// </summary>
    internal static class ExplorationTranslationDefaults
    {
        internal static void Register()
        {
            // Each entry registers its Russian and English text under one key, so neither language
            // is registered without the other.
            foreach (var entry in ExplorationMissionTexts.Entries())
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
