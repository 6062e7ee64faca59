/*
 * Declares the plain value types and byte-backed enums used by the bed, sleep, guard, breakfast,
 * respawn and seat decisions. Input structs gather the facts for one decision, and the enums name
 * its result, phase or reason. None of these types has methods, so any ordering or checking lies
 * with the code that fills and reads them. As structs they are copied on assignment and start
 * zeroed: every bool is false, every number is zero and every enum field is its first member until
 * set.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.BedSleep
{
    /// <summary>
    /// Byte-backed, so each value fits in one byte. A zeroed field of this type reads as Ready, the
    /// first member, so an unset outcome cannot be told apart from a real Ready.
    /// </summary>
    public enum BedBuildOutcome : byte
    {
        Ready,
        NotNeeded,
        Disabled,
        Unsupported,
        NeedRight,
        NeedHammer,
        NeedMaterials,
        NeedWorkbench,
        NoRoofedSite
    }

    /// <summary>
    /// One spot with a float position, an integer YawQuarter, a float Cover value, three bool
    /// checks and a float distance, all zero or false when defaulted.
    /// </summary>
    public struct BedBuildSite
    {
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Any int is accepted here; nothing in the type limits its range.
        /// </summary>
        public int YawQuarter;
        public float Cover;
        public bool UnderRoof;
        public bool Clear;
        public bool Flat;
        public float DistanceToHome;
    }

    /// <summary>
    /// The candidate's Id is an int, while BedSeeker uses a long Id. OwnerId is a long in both
    /// types, so owners can be compared without conversion.
    /// </summary>
    public struct BedCandidate
    {
        public int Id;
        public float X;
        public float Y;
        public float Z;
        public long OwnerId;
        public bool Valid;
        public bool Reserved;
        public bool PlayerSpawn;
    }

    /// <summary>
    /// Claim is the zero value, so a defaulted decision reads as Claim rather than Invalid or
    /// Disabled.
    /// </summary>
    public enum BedClaimDecision : byte { Claim, AlreadyMine, TakenByOther, Invalid, Disabled }

    public struct BedClaimLeaseInput
    {
        /// <summary>
        /// Kept as a double like ClaimedAt, so the two subtract directly: Now 130.5 and ClaimedAt
        /// 100 give 30.5.
        /// </summary>
        public double Now;
        public double ClaimedAt;
        public bool Pending;
        public bool Holding;
        public bool SessionEndedNow;
        public bool Dead;
        public bool IdleMode;
        public bool Owner;
        public bool Fault;
        public bool OwnerIsNpc;
        public bool OwnerIsFree;
        public float CommanderToBed;
        public bool CommanderHeadingToBed;
        public bool CommanderNearerOtherBed;
        public bool CommanderInBed;
        public bool CommanderInBedAtClaim;
    }

    /// <summary>
    /// Home is zero, so a defaulted BedKind reads as Home.
    /// </summary>
    public enum BedKind : byte { Home, Field }

    /// <summary>
    /// Wraps a BedRecord with the same checks that BedRespawnInput holds as flat fields: Loaded,
    /// Intact, OwnerAllows, Safe and the float ToPlayer.
    /// </summary>
    public struct BedRespawnCandidate
    {
        public BedRecord Record;
        public bool Loaded;
        public bool Intact;
        public bool OwnerAllows;
        public bool Safe;
        public float ToPlayer;
    }

    /// <summary>
    /// Enabled and HasRecord come first, and the remaining fields repeat, one by one, the checks
    /// held by BedRespawnCandidate.
    /// </summary>
    public struct BedRespawnInput
    {
        public bool Enabled;
        public bool HasRecord;
        public bool BedLoaded;
        public bool BedOwnerAllows;
        public bool BedIntact;
        public float BedToPlayer;
        public bool BedSiteSafe;
    }

    public enum BedRespawnKind : byte { NextToPlayer, AtBed }

    /// <summary>
    /// Holds X and Z but no height.
    /// </summary>
    public struct BedSeeker
    {
        public long Id;
        public float X;
        public float Z;
        public long OwnerId;
        public bool MayClaim;
    }

    /// <summary>
    /// None is zero, so a defaulted action names no step.
    /// </summary>
    public enum BedSleepAction : byte { None, WalkToBed, LieDown, StandUp }

    /// <summary>
    /// Facts for one tick: Now is a double time stamp and four fields are floats (three distances
    /// and BodyRadius). All the rest are bools.
    /// </summary>
    public struct BedSleepInput
    {
        public double Now;
        public bool Available;
        public bool CommanderInBed;
        public bool CanSleep;
        public bool BedValid;
        public float DistanceToBed;
        public float CommanderToBed;
        public bool Moving;
        public bool AnimLying;
        public bool Threat;
        public bool RecentDamage;
        public bool CommandChanged;
        public bool InWater;
        public bool RoutineSleep;
        /// <summary>
        /// Kept as its own field beside DistanceToBed, so two different distances to the bed travel
        /// together in one input.
        /// </summary>
        public float DistanceToBedEdge;
        public float BodyRadius;
        public bool ReachClear;
    }

    /// <summary>
    /// Inactive is declared equal to Awake, so both names are 0 and compare equal. Walking is
    /// therefore 1, LyingDown 2, Asleep 3 and GettingUp 4.
    /// </summary>
    public enum BedSleepPhase : byte { Awake, Inactive = Awake, Walking, LyingDown, Asleep, GettingUp }

    /// <summary>
    /// None is zero, so a defaulted reason names no stand-up cause; the other eleven members run
    /// from 1 to 11.
    /// </summary>
    public enum BedStandReason : byte
    {
        None,
        CommanderLeftBed,
        DayCame,
        Threat,
        Damage,
        Command,
        FarFromCommander,
        Watchdog,
        BedInvalid,
        Fault,
        NotAvailable,
        RoutineEnded
    }

    /// <summary>
    /// These are compile-time constants, so their values are copied into any code that uses them
    /// when that code is built.
    /// </summary>
    public static class BedStock
    {
        public const string AttachBool = "attach_bed";
        public const float DetachUp = 0.5f;
        public const string PieceName = "bed";
    }

    /// <summary>
    /// EdibleUnits is an int count and ChestDistance a float; the other fields are bools.
    /// </summary>
    public struct BreakfastInput
    {
        public bool Hungry;
        public bool EatPermitted;
        public int EdibleUnits;
        public bool ChestOption;
        public bool ChestKnown;
        public float ChestDistance;
        public bool Threat;
    }

    /// <summary>
    /// NotNeeded is zero, so a zeroed plan, including the Breakfast field of a default
    /// MorningFacts, reads as NotNeeded.
    /// </summary>
    public enum BreakfastPlan : byte { NotNeeded, EatsOwn, FromChest, AskForFood, NoPermission }

    public enum GuardAction : byte { None, WalkToPost, Hold }

    /// <summary>
    /// Default gives None, Off and None, because each is the first member of its enum.
    /// </summary>
    public struct GuardDecision
    {
        public GuardAction Action;
        public GuardPhase Phase;
        public GuardEnd Ended;
    }

    /// <summary>
    /// Shares member names with BedStandReason, but the numbers differ. Command is 3 here and 5
    /// there, so casting 3 to BedStandReason would give Threat.
    /// </summary>
    public enum GuardEnd : byte { None, CommanderLeftBed, DayCame, Command, NotAvailable, Watchdog }

    /// <summary>
    /// Now is a double time stamp and DistanceToPost the only float.
    /// </summary>
    public struct GuardInput
    {
        public double Now;
        public bool Enabled;
        public bool Available;
        public bool CommanderInBed;
        public bool CanSleep;
        public bool CommandChanged;
        public float DistanceToPost;
    }

    /// <summary>
    /// Off is zero, so a defaulted phase reads as Off.
    /// </summary>
    public enum GuardPhase : byte { Off, ToPost, OnPost }

    /// <summary>
    /// None is zero, so a defaulted end reads as None; the ten other members run from 1 to 10.
    /// </summary>
    public enum LeaseEnd : byte
    {
        None,
        StoodUp,
        Idle,
        Died,
        ModeChanged,
        NotOwner,
        PlayerNear,
        PlayerInBed,
        Fault,
        Superseded,
        Stolen
    }

    /// <summary>
    /// SleptSeconds is a double, ThreatEvents and Warnings are int counts, and Breakfast reuses
    /// BreakfastPlan.
    /// </summary>
    public struct MorningFacts
    {
        public bool Slept;
        public double SleptSeconds;
        public int ThreatEvents;
        public bool Damaged;
        public bool Guarded;
        public int Warnings;
        public BreakfastPlan Breakfast;
    }

    /// <summary>
    /// Five fields are floats (DayFraction, three distances and SecondsSincePlayerCommand); the
    /// rest are bools.
    /// </summary>
    public struct RoutineSleepInput
    {
        public bool Enabled;
        public bool Permitted;
        public float DayFraction;
        public bool TimeSkipping;
        public bool Sleeping;
        public bool HasHome;
        public float DistanceToHome;
        public float CommanderDistanceToHome;
        public bool HasOwnBed;
        public float BedToHome;
        public bool IdleRole;
        public float SecondsSincePlayerCommand;
    }

    /// <summary>
    /// None is 0 and Wanted is 1; the eleven members after Wanted run from 2 to 12.
    /// </summary>
    public enum RoutineSleepReason : byte
    {
        None,
        Wanted,
        Disabled,
        NoPermission,
        Role,
        TimeUnknown,
        NotNight,
        NoHome,
        HomeTooFar,
        NoBed,
        BedFarFromHome,
        CommanderAway,
        RecentCommand
    }

    /// <summary>
    /// Like BedCandidate it has an int Id and a float position, but it has no owner field.
    /// </summary>
    public struct SeatCandidate
    {
        public int Id;
        public float X;
        public float Y;
        public float Z;
        public bool Valid;
        public bool InUse;
        public bool Reserved;
    }

    /// <summary>
    /// Shares DayFraction, TimeSkipping, HasOwnBed, IdleRole, CommanderDistanceToHome and
    /// SecondsSincePlayerCommand with RoutineSleepInput, under the same names and types.
    /// </summary>
    public struct SeatWishInput
    {
        public bool Enabled;
        public bool Permitted;
        public float DayFraction;
        public bool TimeSkipping;
        public bool HasFire;
        public bool HasOwnBed;
        public bool IdleRole;
        public bool BedSessionHolds;
        public bool Sitting;
        public float CommanderDistanceToHome;
        public float SecondsSincePlayerCommand;
    }

    public enum SleepFallback : byte { None, StandNearPlayerBed }

    /// <summary>
    /// None is zero, so a defaulted intent reads as None.
    /// </summary>
    public enum SleepIntent : byte { None, GoToSleep, WakeUp, WhereSleep }

    public struct SleepOrderInput
    {
        public bool Enabled;
        public bool Available;
        public bool TaskActive;
        public bool Threat;
        public bool Sleeping;
        public bool HasBed;
        public float BedDistance;
        public bool CommanderAlive;
        public bool Remote;
    }

    /// <summary>
    /// Accepted is the zero value, so a zeroed reason reads as accepted, and any refusal has to be
    /// set explicitly.
    /// </summary>
    public enum SleepOrderReason : byte
    {
        Accepted,
        Disabled,
        NotAvailable,
        Busy,
        Threat,
        NoBed,
        BedFar,
        AlreadySleeping,
        CommanderGone
    }

    /// <summary>
    /// Id is the only reference-typed field and is null in a defaulted struct. DropX, DropY and
    /// DropZ stay 0 unless set, beside the HasDropSite flag. UtcTicks is a long.
    /// </summary>
    public struct TombstoneIncident
    {
        public string Id;
        public bool IsOpen;
        public int ItemCount;
        public int RemainingUnits;
        public bool HasDropSite;
        public float DropX;
        public float DropY;
        public float DropZ;
        public float X;
        public float Y;
        public float Z;
        public long UtcTicks;
    }
}
