/*
 * Byte-sized slot status; Empty is an alias sharing Raw's zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingSlotStatus : byte
    {
        Raw,
        Done,
        Burnt,
        Empty = Raw
    }
}
