/*
 * Byte-sized collect phase; Ended is zero, so a default phase reads Ended.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CollectPhase : byte
    {
        Ended,
        Walk,
        Settle,
        Deposit,
        Gather
    }
}
