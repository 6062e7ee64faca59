/*
 * Names the swimmer's current action and why the recovery stopped. Both are byte enums with None
 * at 0, so default values mean no action and no stop.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the action is looking like.</summary>
    public enum OverboardAction : byte
    {
        None = 0,
        SwimToHull,
        PushHull,
        PushJump,
        SwimToShore,
        Rest,
        AssistClimb,
    }

    /// <summary>Why it stopped.</summary>
    public enum OverboardEnd : byte
    {
        None = 0,
        Recovered,
        NotExecutor,
        Cancelled,
        Dead,
        Danger,
        BadFacts,
        CommanderGone,
        ShipGone,
        ShipTooFast,
        ShipTooFar,
        NoBoardingPoint,
        TiredOut,
        ClimbFailed,
        Timeout,
        ShoreReached,
        ShoreFailed,
    }
}
