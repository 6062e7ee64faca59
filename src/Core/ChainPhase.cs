/*
 * Byte-sized phase of a chain, from None at zero through Done.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChainPhase : byte
    {
        None,
        Idle,
        Running,
        AwaitingConfirm,
        Paused,
        Cancelled,
        Done
    }
}
