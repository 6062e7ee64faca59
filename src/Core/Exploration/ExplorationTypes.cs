/*
 * Declares the per-frame input for exploration and the enums for its island decisions and mission.
 * ExplorationFrame gathers one tick of position, owner and condition facts. The enums name
 * decisions, phases, stop reasons and mission stages. There is no logic here, only data.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>
    /// Time is a long tick count, while Dt, every coordinate and OwnerDistanceLimit are doubles,
    /// unlike the float positions in the other inputs.
    /// </summary>
    public struct ExplorationFrame
    {
        public long NowTicks;
        public double Dt;
        public double X;
        public double Y;
        public double Z;
        public bool Dry;
        public bool Threat;
        public bool Hungry;
        public bool Overweight;
        public bool Night;
        public bool LowVitals;
        public bool Swimming;
        public bool OnShip;
        public bool Interior;
        public bool StopRequested;
        public bool NewCommand;
        public bool OwnerPresent;
        public double OwnerX;
        public double OwnerY;
        public double OwnerZ;
        public double OwnerDistanceLimit;
    }

    /// <summary>
    /// Hold is zero, so a defaulted decision reads as Hold.
    /// </summary>
    public enum ExplorationIslandDecisionKind : byte { Hold, WalkAdvice, ReturnAdvice, Finished }

    public enum ExplorationIslandPhase : byte { Disabled, Active, Paused, Stopped }

    /// <summary>
    /// Many names here also appear in ExplorationMissionEnd with other numbers. NewCommand is 5
    /// here and 14 there, so a cast between the two gives the wrong member.
    /// </summary>
    public enum ExplorationIslandReason : byte
    {
        None,
        Threat,
        Hunger,
        Weight,
        Night,
        NewCommand,
        TimeBudget,
        DistanceBudget,
        NoLoadedFrontier,
        Reload,
        MemoryLimit,
        Cancelled,
        BaseChanged
    }

    public enum ExplorationMissionEnd : byte
    {
        None,
        Completed,
        Threat,
        Hunger,
        Weight,
        Night,
        TimeBudget,
        DistanceBudget,
        MemoryLimit,
        Cancelled,
        Refused,
        TripEnded,
        Blocked,
        Vitals,
        NewCommand,
        Reload,
        Hold,
        Timeout
    }

    /// <summary>
    /// Starts at 1, so default(ExplorationMissionStage) is 0, a value that no member names. A
    /// zeroed field can be told apart from Outbound. Returning is 2, Paused 3 and Done 4.
    /// </summary>
    public enum ExplorationMissionStage : byte
    {
        Outbound = 1,
        Returning,
        Paused,
        Done
    }
}
