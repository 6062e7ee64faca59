/*
 * Value sets an exploration run reports: why its execution was reset, what an exit calls for and
 * was judged, and its status.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

public enum ExecutionResetCause : byte
{
    Other,
    ExecutorAcquired,
    CommandChanged,
}

public enum ExitAction : byte
{
    Proceed,
    Step,
    TakeDown,
    Block,
    Wait,
    StepOff,
}

public enum ExitVerdict : byte
{
    Clear,
    StepOut,
    Enclosed,
    Marooned,
}

public enum ExplorationStatus
{
    Active,
    Returning,
    Suspended,
    Blocked,
    Completed,
    Cancelled,
    /// <summary>
    /// Scouting shares Active's value, so the two cannot be told apart.
    /// </summary>
    Scouting = Active,
}
