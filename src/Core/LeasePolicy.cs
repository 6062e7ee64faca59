/*
 * Names the results of a lease commit, and the acquire and loss events.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum LeaseCommitStatus : byte
    {
        Committed = 0,
        NotExecutor,
        StaleEpoch,
        Duplicate,
        InvalidOperation,
    }

    public enum LeaseEvent : byte
    {
        None = 0,
        Acquired,
        Lost,
    }
}
