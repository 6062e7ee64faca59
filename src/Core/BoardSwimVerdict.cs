/*
 * Declares a byte-backed verdict enum whose zero member, NotApplicable, is the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum BoardSwimVerdict : byte
    {
        NotApplicable,
        Swim,
        Danger,
        HostileInWater,
        ShipTooFast,
        TooFar,
        NoDeckPoint,
        TooHigh,
        TooTired
    }
}
