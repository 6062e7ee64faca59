/*
 * Byte-sized reason behind a danger rating; AmbiguousId is zero, so it is the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum DangerAtlasReason : byte
    {
        AmbiguousId,
        PartialCatalog,
        UnknownFacts,
        Boss,
        RepeatingSpawner,
        LowHealth,
        LowArmor,
        LowWeaponQuote,
        LowFood,
        BasicQuoteOnly
    }
}
