/*
 * Registers each row of GatherLiveText's table as a localization default, with its key and its
 * Russian and English texts.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class GatherLiveTranslationDefaults
    {
        internal static void Register()
        {
            foreach (var row in GatherLiveText.Table.Rows)
            {
                CompanionLocalization.RegisterDefaults(row.Key, row.Russian, row.English);
            }
        }
    }
}
