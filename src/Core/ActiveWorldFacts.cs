/*
 * Declares one mutable struct of public fields and four byte-backed enums, with no methods. The
 * struct carries a snapshot of numbers and flags, and its Task field ties it to the task-kind enum
 * declared at the end. Because it is a struct, each assignment or argument pass copies every
 * field, so changing a copy leaves the caller's value untouched.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A default value has every bool false, every number zero and Task equal to None, because None
    /// is the task-kind enum's zero member.
    /// </summary>
    public struct ActiveWorldFacts
    {
        public double Now;
        public bool GameSupported;
        public bool KillSwitchOff;
        public bool Faulted;
        public bool IsServer;
        public int PeerConnections;
        public bool PlayerPresent;
        public bool PlayerAlive;
        public bool PlayerTeleporting;
        public bool PlayerIsCommander;
        public float DistanceToPlayer;
        public bool GrantStored;
        public ActiveWorldTaskKind Task;
        public bool TaskRunning;
        public bool TaskOwnedByCommander;
        public bool TaskNeedsFar;
        public bool NpcAlive;
        public bool NpcExecutor;
        public bool HeartbeatFresh;
        public int ObservedEnemies;
        public float HealthFraction;
        public float SmoothedFrameMs;
        public int PerfLevel;
        public double PatchAverageMs;
        public int InjectedObjects;
        public int LoadedExtraZones;
    }

    /// <summary>
    /// Members are numbered from zero in declaration order, so Off is the default. Inserting a
    /// member before Faulted renumbers every later one, which changes any value kept or compared as
    /// a number.
    /// </summary>
    public enum ActiveWorldPhase : byte
    {
        Off,
        Idle,
        Starting,
        Active,
        Degraded,
        Returning,
        Cooldown,
        Faulted
    }

    public enum ActiveWorldReason : byte
    {
        None,
        Ok,
        ConfigDisabled,
        KillSwitch,
        Faulted,
        Unsupported,
        NotHost,
        NetworkGame,
        NoPermission,
        PlayerAbsent,
        PlayerDead,
        PlayerTeleported,
        NotCommander,
        NoTask,
        TaskNotAllowed,
        DebugTripsDisabled,
        TaskNotOwned,
        TaskNotFar,
        TaskEnded,
        TaskTimeLimit,
        NpcDead,
        NpcNotExecutor,
        NpcOrphaned,
        TooFar,
        CombatOverload,
        Recalled,
        LowFps,
        CriticalFps,
        PatchTooSlow,
        ObjectBudget,
        PerfLevel,
        Starting,
        Cooldown,
        ReleaseLoop,
        ReturnTimeout,
        ReturnArrived,
        NoSlot
    }

    public enum ActiveWorldRightSource : byte
    {
        Explicit,
        NeverChosen,
        Withdrawn,
        PreviousCommander,
        Unreadable
    }

    public enum ActiveWorldTaskKind : byte
    {
        None,
        Expedition,
        GoalLoop,
        SourceScout,
        DebugWalk,
        Follow,
        Stay,
        Guard,
        Other
    }
}
