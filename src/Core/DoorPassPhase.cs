/*
 * Int-backed; Idle is zero, and Done, Refused, TimedOut and Aborted come last.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where one door passage stands.</summary>
    public enum DoorPassPhase
    {
        Idle,
        Approaching,
        Opening,
        Settling,
        Passing,
        Clearing,
        Closing,
        Done,
        Refused,
        TimedOut,
        Aborted,
    }
}
