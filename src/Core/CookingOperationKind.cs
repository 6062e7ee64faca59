/*
 * Byte-sized cooking operation: load, refuel, release, or pickup.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingOperationKind : byte
    {
        Load,
        Refuel,
        Release,
        Pickup
    }
}
