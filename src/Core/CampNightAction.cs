/*
 * Byte-sized night choice; None and Nothing are separate values here.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampNightAction : byte
    {
        None,
        Nothing,
        Build,
        Suggest,
        Offer
    }
}
