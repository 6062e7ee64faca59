/*
 * Declares the guardian vocabulary: guard answers, a consult delegate, urgency, guarded stages,
 * actions, modes and reasons, and the hand-feed action kinds, ends, phases and skip causes. Every
 * enum here is byte-backed.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// None is 6, not 0, so a zeroed GuardAnswer reads Block.
    /// </summary>
    public enum GuardAnswer : byte
    {
        Block = 0,
        Parry = 1,
        Roll = 2,
        Step = 3,
        Accept = 4,
        Swing = 5,
        None = 6,
    }

    /// <summary>
    /// Maps a CampaignContext and a CampaignPhase to a GuardianDecision, so any method with that
    /// signature can be passed in as the consult.
    /// </summary>
    public delegate GuardianDecision GuardConsult(CampaignContext context, CampaignPhase phase);

    /// <summary>
    /// Values rise None, Aimed, Closing, Hitting, so a numeric comparison orders urgencies in that
    /// sequence.
    /// </summary>
    public enum GuardUrgency : byte
    {
        None = 0,
        Aimed = 1,
        Closing = 2,
        Hitting = 3,
    }

    public enum GuardedStage : byte
    {
        Inner = 0,
        Homing = 1,
        Depositing = 2,
        Holding = 3,
    }

    public enum GuardianAction : byte
    {
        Continue = 0,
        Eat = 1,
        Retreat = 2,
        Shelter = 3,
        Rest = 4,
        GoHome = 5,
        Deposit = 6,
        NightWait = 7,
        Report = 8,
        AskPlayer = 9,
        HandToDeath = 10,
        /// <summary>
        /// Sheltering is a second name for Shelter at 3, while GuardianMode.Sheltering is 4, so the
        /// two do not cast into each other.
        /// </summary>
        Sheltering = Shelter,
    }

    public enum GuardianMode : byte
    {
        Out = 0,
        Returning = 1,
        Depositing = 2,
        Resting = 3,
        Sheltering = 4,
        NightWaiting = 5,
        AtHome = 6,
        Stopped = 7,
        Gone = 8,
    }

    public enum GuardianReason : byte
    {
        None = 0,
        Dead = 1,
        RepeatedDeaths = 2,
        LowHealth = 3,
        Outnumbered = 4,
        GearBroken = 5,
        FoodActiveEnds = 6,
        FoodOut = 7,
        FoodShort = 8,
        NoAmmo = 9,
        ToolBroken = 10,
        Overloaded = 11,
        PackFull = 12,
        Dusk = 13,
        Night = 14,
        Storm = 15,
        Freezing = 16,
        TripTime = 17,
        Loop = 18,
        NeedRest = 19,
        Periodic = 20,
        Arrived = 21,
        Resumed = 22,
        DepositRefused = 23,
        EatRefused = 24,
        NoPath = 25,
        Report = 26,
    }

    public enum HandFeedActionKind : byte
    {
        None = 0,
        Walk = 1,
        Face = 2,
        Hand = 3,
        FetchFood = 4,
        Hold = 5,
        End = 6,
    }

    public enum HandFeedEnd : byte
    {
        None = 0,
        Fed = 1,
        NoFood = 2,
        Timeout = 3,
        Cancelled = 4,
        NothingReachable = 5,
    }

    public enum HandFeedPhase : byte
    {
        Approach = 0,
        Hand = 1,
        Ended = 2,
    }

    /// <summary>
    /// There is no None member, so a zeroed value reads Gone.
    /// </summary>
    public enum HandFeedSkip : byte
    {
        Gone = 0,
        Unreachable = 1,
        Stalled = 2,
        NoFood = 3,
        Refused = 4,
    }
}
