namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where a companion that went overboard is in getting back. Idle is 0: no session. Approach
    /// swims to the hull, Climb pushes against it and jumps, Assist is the boarding assist's lift,
    /// ShoreSwim is the fallback to land, Ended follows the last step.
    /// </summary>
    public enum OverboardPhase : byte
    {
        Idle = 0,
        Approach,
        Climb,
        Assist,
        ShoreSwim,
        Ended,
    }
}
