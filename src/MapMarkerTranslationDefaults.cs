/*
 * Copies the key and the Russian and English defaults of every MapMarkerTexts entry into
 * CompanionLocalization through Register.
 */
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class MapMarkerTranslationDefaults
    {
        internal static void Register()
        {
            foreach (MapMarkerTexts.Entry entry in MapMarkerTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
