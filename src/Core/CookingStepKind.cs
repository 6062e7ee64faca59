/*
 * Byte-sized next cooking step; None is zero and the default, and Refuel is last.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingStepKind : byte
    {
        None,
        Blocked,
        Taken,
        Complete,
        Walk,
        Pickup,
        Wait,
        Load,
        Burnt,
        Release,
        Maintain,
        Refuel
    }
}
