/*
 * Byte-sized reason a collect run ended; None is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CollectEnd : byte
    {
        None,
        Cancelled,
        Timeout,
        Done,
        Full
    }
}
