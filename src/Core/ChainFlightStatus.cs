/*
 * Byte-sized status of a chain step in flight; None is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChainFlightStatus : byte
    {
        None,
        Completed,
        Failed,
        Interrupted,
        Running
    }
}
