/*
 * Registers the point-command texts by passing each PointCommandTexts.All entry's key, Russian and
 * English text to CompanionLocalization.RegisterDefaults.
 */
using Altarex.Valheim.LivingCompanion.Core;
using static Altarex.Valheim.LivingCompanion.CompanionLocalization;

namespace Altarex.Valheim.LivingCompanion;

internal static class PointCommandTranslationDefaults
{
    internal static void Register()
    {
        foreach (PointCommandTexts.Entry entry in PointCommandTexts.All)
        {
            RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
