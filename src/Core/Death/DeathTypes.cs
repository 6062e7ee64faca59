/*
 * Declares the value types, enums, a format delegate and the storage interfaces used across death
 * handling: recording an incident, storing it, skill loss, grave recovery trips, interior routes
 * and respawn. Input structs bundle facts, and enums name verdicts, phases and reasons. The
 * interfaces keep the reading and writing of byte packets apart from whatever store lies behind
 * them. Several enums give one value two names, and DeathHold is a set of bits rather than a
 * single choice.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// Mostly bool facts, plus the RecoveryAuto state, two int counts and a double age in seconds.
    /// </summary>
    public struct AutoRecoveryFacts
    {
        public bool Enabled;
        public bool Mine;
        public RecoveryAuto Recovery;
        public int RecoveryAttempts;
        public bool Recoverable;
        public bool MissionActive;
        public bool StateReady;
        public bool ConversationOpen;
        public bool SafeToAct;
        public double SecondsSinceBorn;
        public bool PlanAllowed;
        public bool PlanNeedsConfirmation;
        public bool PlanNeedsEscort;
        public bool PlanSuspended;
        public int CompletedTrips;
    }

    /// <summary>
    /// Skip is zero, so a defaulted verdict reads as Skip.
    /// </summary>
    public enum AutoRecoveryVerdict : byte { Skip, Wait, Start, AskCommander, Decline, Finished }

    public enum DeathAttemptOutcome : byte { Started, Completed, Died, Aborted, Refused, Stranded }

    /// <summary>
    /// Like DeathCommitStatus and DeathLedgerChange, it keeps the default int backing instead of
    /// byte; Recorded is zero.
    /// </summary>
    public enum DeathBeginStatus { Recorded, Existing, Corrupt, WriteFailed, CaptureFailed }

    public enum DeathCommitStatus { Recorded, PendingWriteFailed, LedgerUnavailable, LedgerWriteFailed }

    /// <summary>
    /// Unknown is zero, so an unset confidence reads as Unknown. Inferred comes after High, at 4,
    /// so ordering by number puts it above High.
    /// </summary>
    public enum DeathConfidence : byte { Unknown, Low, Medium, High, Inferred }

    /// <summary>
    /// Position and Radius are floats, Stacks is an int and WorldTicks is a long.
    /// </summary>
    public struct DeathDropFacts
    {
        public float X;
        public float Y;
        public float Z;
        public float Radius;
        public int Stacks;
        public long WorldTicks;
    }

    public enum DeathEventKind : byte { Damage, Threat, Decision, Vitals, Task, Journal, HitTaken, ThreatCount, Notice, Portal }

    public enum DeathFindingCode : byte
    {
        Place,
        Task,
        Stage,
        LethalCreature,
        LethalPlayer,
        LethalEnvironment,
        ItemsDropped,
        Threats,
        LowStamina,
        HitsTaken,
        Effects,
        HeavyLoad,
        CrowdExhausted,
        BurstDamage,
        HeavyLoadWater,
        LethalUnknown,
        ThreatsUnknown,
        StageUnknown,
        RetreatUnknown,
        SituationAfter,
        MultiSource
    }

    public enum DeathFindingKind : byte { Confirmed, Observed, Inference, Unknown }

    /// <summary>
    /// The arguments are a params array, so callers may pass any number of them. A call with none
    /// passes an empty array.
    /// </summary>
    public delegate string DeathFormat(string key, params object[] args);

    /// <summary>
    /// A flags enum on the default int backing. Each member is its own power of two, so holds
    /// combine with | and are tested with &amp;: StateNotReady | Skills is 9. The values skip 32 to
    /// 128 and 4096 to 32768, and TradeLedger, at 268435456, is bit 28.
    /// </summary>
    [Flags]
    public enum DeathHold
    {
        /// <summary>
        /// The empty set. Masking any value with it gives zero, and HasFlag(None) is always true,
        /// so compare the whole value to None instead.
        /// </summary>
        None = 0,
        StateNotReady = 1,
        StateDamaged = 2,
        SurvivalFailed = 4,
        Skills = 8,
        IncidentJournal = 16,
        EconomyJournal = 256,
        SmeltJournal = 512,
        BuildingJournal = 1024,
        StationBuildJournal = 2048,
        DialogueMemory = 65536,
        BuildingMemory = 131072,
        ScoutMemory = 262144,
        ForagingReceipt = 524288,
        CollectReceipt = 1048576,
        EconomyLatch = 2097152,
        SmeltBookkeeping = 4194304,
        StationBuildBookkeeping = 8388608,
        BaseKeepingReceipt = 16777216,
        CookingLedger = 33554432,
        BrewingCustody = 67108864,
        FishingReceipt = 134217728,
        TradeLedger = 268435456
    }

    /// <summary>
    /// Finish is zero, so a defaulted verdict reads as Finish.
    /// </summary>
    public enum DeathHoldVerdict : byte { Finish, RetainState, RetainJournal, Release, Archive }

    public enum DeathIncidentStatus : byte { Pending, Recovered, Abandoned, ItemsGone, Partial }

    public enum DeathInteriorLeg : byte { Ordinary, WalkToDoor, Cross, WaitCrossing, NoDoor }

    /// <summary>
    /// Rejected is zero, so a defaulted change reads as Rejected, not Added.
    /// </summary>
    public enum DeathLedgerChange { Rejected, Added, Duplicate }

    /// <summary>
    /// Finished and Cancelled come after the first four phases, at 4 and 5.
    /// </summary>
    public enum DeathMissionPhase : byte { Prepare, Travel, Pickup, Return, Finished, Cancelled }

    public enum DeathMode : byte { Final, DelayedReturn, PlayerAssisted, SoulReturn }

    public enum DeathPhase : byte { Captured, ItemsDropped, Recorded, Committed, GhostSpawned }


    public enum DeathRecoveryStrategy : byte { None, Quick, Prepared, Evasive, WithPlayer, Take }

    public enum DeathRisk : byte { Low, Medium, High }

    /// <summary>
    /// Kind's zero member is Lower, so a defaulted decision reads as Lower with Factor 0.
    /// </summary>
    public struct DeathSkillDecision
    {
        public DeathSkillLoss Kind;
        public float Factor;
        public double SecondsSincePreviousDeath;
    }

    /// <summary>
    /// The seconds field is a double, while the cooldown and both factors are floats. Comparing
    /// them widens the float to double.
    /// </summary>
    public struct DeathSkillFacts
    {
        public bool SkillsResetKey;
        public double SecondsSincePreviousDeath;
        public float HardDeathCooldown;
        public float DeathLowerFactor;
        public float ReductionRate;
    }

    /// <summary>
    /// Lower is zero, and Kept, the last member, is 4.
    /// </summary>
    public enum DeathSkillLoss : byte { Lower, Soft, Reset, Unknown, Kept }

    /// <summary>
    /// Creature is zero, so a defaulted source reads as Creature rather than Unknown, which is 11.
    /// </summary>
    public enum DeathSourceKind : byte
    {
        Creature,
        Player,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poison,
        Water,
        Smoke,
        Structure,
        Other,
        Unknown
    }

    /// <summary>
    /// In a defaulted value Measured is false and Note is null. The three meter fields are floats,
    /// and Samples and Runs are ints.
    /// </summary>
    public struct DeathSwimMeasure
    {
        public bool Measured;
        public float SwimMeters;
        public float SampledMeters;
        public float RouteMeters;
        public int Samples;
        public int Runs;
        public bool EndsInWater;
        public string Note;
    }

    /// <summary>
    /// Unknown is zero, so an unset tri-state reads as Unknown rather than No.
    /// </summary>
    public enum DeathTriState : byte { Unknown, Yes, No }

    public enum GoalResume : byte { Nothing, RoleReturn, Campaign, ReportOnly }

    /// <summary>
    /// Busy is zero, so a defaulted door state reads as Busy.
    /// </summary>
    public enum GraveDoorState : byte { Busy, Inside, Refused, Approach, NoDoor }

    /// <summary>
    /// Waiting is declared equal to Filled, so both are 1 and compare equal. Emptied is therefore
    /// 2, Lost 3 and Missing 4.
    /// </summary>
    public enum GraveState : byte { Created, Filled, Waiting = Filled, Emptied, Lost, Missing }

    /// <summary>
    /// Every member passes only byte arrays, so the interface leaves the packet format to the code
    /// around it.
    /// </summary>
    public interface IDeathLedgerStore
    {
        bool Available { get; }
        byte[] Read();
        void Write(byte[] packet);
        void WriteBackup(byte[] damaged);
    }

    /// <summary>
    /// Has the same Read and Write shape as IDeathLedgerStore, without Available or WriteBackup.
    /// </summary>
    public interface IDeathPendingStore
    {
        byte[] Read();
        void Write(byte[] packet);
    }

    /// <summary>
    /// TryEntrance returns a bool and gives the entrance position in three out floats. Every
    /// implementation must assign all three, even when it returns false. Cross takes a float step
    /// and returns a GraveDoorState.
    /// </summary>
    public interface IGraveInteriorRoute
    {
        bool TryEntrance(float x, float y, float z, out float entranceX, out float entranceY, out float entranceZ);
        GraveDoorState Cross(float dt);
        void Cancel();
    }

    /// <summary>
    /// Failed is last, at 4, after the four route legs.
    /// </summary>
    public enum InteriorLeg : byte { ToEntrance, Cross, ToGrave, AtGrave, Failed }

    /// <summary>
    /// Holds target floats and two bools, plus a string Reason that is null when defaulted.
    /// </summary>
    public struct InteriorStep
    {
        public InteriorLeg Leg;
        public float TargetX;
        public float TargetY;
        public float TargetZ;
        public bool Walk;
        public bool CrossDoor;
        public string Reason;
    }

    /// <summary>
    /// Go is zero, so a defaulted approach reads as Go.
    /// </summary>
    public enum KillerApproach : byte { Go, Together, HoldForKiller, WaitForCommander, Wait, Warn }

    /// <summary>
    /// SecondsSinceKillerSeen is a double and KillerToGrave a float; the rest are bools.
    /// </summary>
    public struct KillerApproachFacts
    {
        public bool Guard;
        public bool Boss;
        public bool KillerSeen;
        public float KillerToGrave;
        public double SecondsSinceKillerSeen;
        public bool CommanderNear;
        public bool Acknowledged;
    }

    /// <summary>
    /// None is zero, so a defaulted value reads as None.
    /// </summary>
    public enum RecoveryAuto : byte { None, Waiting, Started, Finished, Declined, Observed }

    public enum RespawnAction : byte { None, Wait, Spawn, Adopt, Cancel, Fail }

    /// <summary>
    /// Wraps a RespawnEntry with a double world time, readiness bools, a double age in seconds and
    /// an int count of bodies.
    /// </summary>
    public struct RespawnFacts
    {
        public RespawnEntry Entry;
        public double NowWorldSeconds;
        public bool Enabled;
        public bool WorldReady;
        public bool CommanderReady;
        public double SecondsSinceCommanderReady;
        public int LiveBodies;
    }

    /// <summary>
    /// FollowConfig is zero, so a defaulted preference reads as FollowConfig.
    /// </summary>
    public enum RespawnPreference : byte { FollowConfig, ForceOn, ForceOff, UntilRelit }

    /// <summary>
    /// None is zero, and RoofCaseDestroyed, the last member, is 12.
    /// </summary>
    public enum RespawnReason : byte
    {
        None,
        ManualSpawn,
        ByCommander,
        Disabled,
        BodyExists,
        TooManyDeaths,
        NoSite,
        SpawnFailed,
        SoulMissing,
        SoulDamaged,
        SoulOtherActor,
        Unknown,
        RoofCaseDestroyed
    }

    public struct RespawnSiteFacts
    {
        public bool BedUsable;
        public bool HomeUsable;
        public bool CommanderSpawnUsable;
    }

    /// <summary>
    /// Bed is zero. Three kinds match the three flags in RespawnSiteFacts, and NextToCommander is a
    /// fourth with no flag there.
    /// </summary>
    public enum RespawnSiteKind : byte { Bed, Home, CommanderSpawn, NextToCommander }

    /// <summary>
    /// Waiting is declared equal to Pending, so both are 0. Spawning is 1 and Abandoned 5.
    /// </summary>
    public enum RespawnState : byte { Pending, Waiting = Pending, Spawning, Spawned, Cancelled, Failed, Abandoned }

    /// <summary>
    /// Seven kinds, from Int at 0 to Blob at 6.
    /// </summary>
    public enum SoulEntryKind : byte { Int, Long, Bool, Float, Vec3, Text, Blob }

    public enum SoulGroup : byte { Identity, Role, Home, Rights, Memory }

    public enum SoulLoadStatus : byte { Ok, Missing, Damaged, Unavailable }

    /// <summary>
    /// Saved is zero, so a defaulted status reads as Saved.
    /// </summary>
    public enum SoulSaveStatus : byte { Saved, Unchanged, Unavailable, WriteFailed, Rejected }

    /// <summary>
    /// Finished is zero, so a defaulted verdict reads as Finished.
    /// </summary>
    public enum TripEndVerdict : byte
    {
        Finished,
        DeclinedByCommander,
        DeclinedAttempts,
        Retry,
        LeftInGrave,
        UnloadAndReturn
    }

    /// <summary>
    /// Prefab is a string that is null when defaulted. Class uses a type nested in GraveRules.
    /// </summary>
    public struct UnloadStack
    {
        public string Prefab;
        public int Units;
        public float Weight;
        public bool Equipped;
        public GraveRules.GraveItemClass Class;
    }

    /// <summary>
    /// Done is declared equal to Return, so both are 0, NothingMoved is 1 and StillFull is 2. A
    /// defaulted verdict reads as Return and Done alike.
    /// </summary>
    public enum UnloadVerdict : byte { Return, NothingMoved, StillFull, Done = Return }

    /// <summary>
    /// Wear is declared equal to Equip, so both are 0. The other members run from Worn at 1 to
    /// NotGear at 5.
    /// </summary>
    public enum WornRestoreKind : byte { Equip, Worn, Taken, Broken, Missing, NotGear, Wear = Equip }

    public struct WornRestoreStep
    {
        public WornRestoreKind Kind;
        public string Prefab;
        public int Quality;
        public int PackId;
        public WornSlot Slot;
    }

    /// <summary>
    /// None is zero, so a defaulted Slot in WornRestoreStep reads as None.
    /// </summary>
    public enum WornSlot : byte { None, Chest, Legs, Helmet, Shoulder, Weapon, Shield }
}
