using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

// Registers the Russian and English defaults for the ship passenger and overboard texts.
// Keys and wording stay in Core/ShipPassengerText.cs and Core/ShipOverboardText.cs.
internal static class ShipPassengerTranslationDefaults
{
    /// <summary>
    /// Both tables pass each entry's key with its Russian wording before its English wording, in
    /// that order.
    /// </summary>
    internal static void Register()
    {
        foreach (var entry in ShipPassengerText.Entries())
        {
            CompanionLocalization.RegisterDefaults(entry.key, entry.ru, entry.en);
        }

        foreach (var entry in ShipOverboardText.Entries())
        {
            CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
        }
    }
}
