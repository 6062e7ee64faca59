/*
 * Byte-sized reason one collect target is skipped; Unreachable is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CollectSkip : byte
    {
        Unreachable,
        Gone,
        Emptied,
        NoRoom,
        Stalled,
        Left,
        Refused
    }
}
