/*
 * Enumerates Plains reasons; None is the zero default and the nine others each name one obstacle,
 * such as Night.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PlainsReason
    {
        None,
        LoxNotOrdered,
        NoWeapon,
        LoxBite,
        StingTooHeavy,
        NoTarHere,
        GrowthsTooStrong,
        Night,
        NotFed,
        LowHealth
    }
}
