using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Registers the default Russian and English texts of the animal work with the localisation:
    /// the husbandry catalogue, HusbandryTexts.All, and the hand catalogue, HusbandryHandTexts.All.
    /// </summary>
    internal static class HusbandryTranslationDefaults
    {
        internal static void Register()
        {
            // Both catalogues share the HusbandryTexts.Entry shape, so each key is registered the
            // same way with its Russian and English default.
            foreach (HusbandryTexts.Entry e in HusbandryTexts.All)
                CompanionLocalization.RegisterDefaults(e.Key, e.Ru, e.En);
            // The hand catalogue: own list, same registration.
            foreach (HusbandryTexts.Entry e in HusbandryHandTexts.All)
                CompanionLocalization.RegisterDefaults(e.Key, e.Ru, e.En);
        }
    }
}
