using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// //入口 (English): registers every yield-priority and gather-summary text's fallbacks with the companion localization.
/// </summary>
internal static class YieldPriorityTranslationDefaults
{
    internal static void Register()
    {
        // Both text tables share the Entry shape, so one RegisterDefaults call serves each.
        foreach (SourceYieldTexts.Entry entry in SourceYieldTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }

        foreach (SourceYieldTexts.Entry entry in GatherBestTexts.All)
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
