/*
 * Declares the state and limits of a goal loop: command kinds, block reasons, container state,
 * executor kind, follow-up actions, numeric budgets, phases, portion stop causes, tracked phase,
 * trip outcomes and wind-down modes. Every enum here is byte-backed, and GoalCommandKind,
 * GoalFollowUpAction and GoalPhase each give a second name to an existing value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum GoalCommandKind : byte
    {
        Wait = 0,
        /// <summary>Nothing decided yet: the same value as Wait.</summary>
        None = Wait,
        StartPortion = 1,
        StartTrip = 2,
        GoReturn = 3,
        NeedStaging = 4,
        Pause = 5,
        Finish = 6,
        Cancelled = 7,
        Block = 8,
    }

    public enum GoalBlock : byte
    {
        None = 0,
        NeedContainer = 1,
        ContainerFull = 2,
        ContainerMissing = 3,
        NoTool = 4,
        NothingFound = 5,
        NoPath = 6,
        NoCapacity = 7,
        NoProgress = 8,
        PortionBudget = 9,
        TripBudget = 10,
        TimeBudget = 11,
        Unverified = 12,
        Inconsistent = 13,
        Oversized = 14,
        ReturnFailed = 15,
        ExecutorBusy = 16,
        StagingNotAllowed = 17,
        StagingMaterials = 18,
        StagingFailed = 19,
    }

    public enum GoalContainerState : byte
    {
        Unknown = 0,
        Available = 1,
        NoneInRange = 2,
        Full = 3,
        Missing = 4,
    }

    /// <summary>
    /// No member has value 0, so a zeroed field of this type matches neither Harvest nor Gather.
    /// </summary>
    public enum GoalExecutorKind : byte
    {
        Harvest = 1,
        Gather = 2,
    }

    public enum GoalFollowUpAction : byte
    {
        Wait = 0,
        /// <summary>Nothing decided yet: the same value as Wait.</summary>
        None = Wait,
        StartGathering = 1,
        ReorderStructure = 2,
        ReportFailed = 3,
        Stop = 4,
    }

    /// <summary>
    /// Several constants pair into ranges: a target from 1 to 200, and a radius from 12 to 64 with
    /// 32 as its default. MaximumActiveSeconds of 14400 is four hours, and ReturnSeconds of 150 is
    /// two and a half minutes.
    /// </summary>
    public static class GoalLoopBudget
    {
        public const int MinimumTarget = 1;
        public const int MaximumTarget = 200;
        public const int MaximumCounter = 1000000;
        public const int PortionCeiling = 20;
        public const int MaximumPortions = 40;
        public const int MaximumTrips = 40;
        public const int MaximumExtensions = 3;
        public const double MaximumActiveSeconds = 14400d;
        public const double ReturnSeconds = 150d;
        public const double ReconcileSeconds = 60d;
        public const double StepSeconds = 0.5d;
        public const double MaximumStep = 5d;
        public const int MaximumNoProgress = 2;
        public const float ReturnTolerance = 6f;
        public const float MinimumRadius = 12f;
        public const float MaximumRadius = 64f;
        public const float DefaultRadius = 32f;
        public const float DangerEngagedSeconds = 4f;
        /// <summary>
        /// Equal in value (300) to GatherBestRuntimeConstants.MaximumCarryWeight, but typed as a
        /// float where that one is a double.
        /// </summary>
        public const float CarryLimit = 300f;
        public const float WeightReserve = 20f;
        public const int MaximumTextCharacters = 160;
    }

    public enum GoalPhase : byte
    {
        Harvest = 0,
        Deliver = 1,
        Return = 2,
        Done = 3,
        Blocked = 4,
        Cancelled = 5,
        /// <summary>
        /// Planning shares 0 with Harvest, so a value read as Planning cannot be told apart from
        /// Harvest.
        /// </summary>
        Planning = Harvest,
    }

    /// <summary>
    /// Names shared with GoalBlock use other numbers: NoTool is 1 here and 4 there, and NoPath is 3
    /// here and 6 there. A numeric cast therefore gives a different block; for example, NoTool (1)
    /// casts to GoalBlock.NeedContainer.
    /// </summary>
    public enum GoalPortionStop : byte
    {
        None = 0,
        NoTool = 1,
        NothingFound = 2,
        NoPath = 3,
        NoCapacity = 4,
        Stuck = 5,
    }

    public enum GoalTrackPhase : byte
    {
        Idle = 0,
        Running = 1,
        Done = 2,
        Blocked = 3,
        Stalled = 4,
        Cancelled = 5,
    }

    /// <summary>
    /// Matches HaulOutcome from None through Aborted (0 to 4), but Inconsistent is 5 here and 6
    /// there, where 5 is TimedOut.
    /// </summary>
    public enum GoalTripOutcome : byte
    {
        None = 0,
        Delivered = 1,
        Partial = 2,
        Nothing = 3,
        Aborted = 4,
        Inconsistent = 5,
    }

    public enum GoalWindDown : byte
    {
        None = 0,
        Cancel = 1,
        Block = 2,
        Unload = 3,
    }
}
