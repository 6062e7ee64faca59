/*
 * Byte-sized reason a collect request is refused; None is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CollectRefusal : byte
    {
        None,
        NothingReady,
        BelowThreshold,
        NoRoom
    }
}
