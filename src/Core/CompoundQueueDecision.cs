/*
 * Byte-sized queue decision; Wait is zero, and two values name stalls.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CompoundQueueDecision : byte
    {
        Wait,
        Advance,
        StallNotStarted,
        StallNoProgress
    }
}
