/*
 * Registers each TerraformTexts entry's key with its Russian and English text as the localization
 * default.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class TerraformTranslationDefaults
    {
        internal static void Register()
        {
            foreach (TerraformTexts.Entry entry in TerraformTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
