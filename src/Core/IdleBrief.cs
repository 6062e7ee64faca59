/*
 * Supplies the shared vocabulary for an NPC's idle behaviour at home: the deeds it may take, the
 * reasons a deed is blocked, the phases of a running deed, and how that deed ends or is
 * interrupted. Two structs of public fields, IdleFacts and IdleProgress, each group their readings
 * into a single value. Every enum here is stored as a byte. Most of them start at a zero member
 * named None or Unknown, so a default struct field reads as that member.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What an NPC may do when it has nothing to do and is at home.</summary>
    public enum IdleDeed : byte
    {
        /// <summary>
        /// Members after None count up from 1, so Wood is 1 and Fetch is 12. Inserting a new member
        /// shifts the number of every member after it.
        /// </summary>
        None = 0,
        Wood,
        Stone,
        Deposit,
        Cook,
        Fish,
        Refuel,
        Tend,
        Collect,
        Repair,
        Rest,
        Plant,
        Fetch,
    }

    /// <summary>Why nothing may happen.</summary>
    public enum IdleBlock : byte
    {
        /// <summary>
        /// None (0) means nothing blocks. The reasons then run in declaration order from Disabled =
        /// 1 to NothingToDo = 17.
        /// </summary>
        None = 0,
        Disabled,
        NotReady,
        NoRole,
        ChooserWorks,
        ChooserUnsure,
        Danger,
        Order,
        Conversation,
        Held,
        Bedtime,
        Weather,
        NotAtHome,
        CommanderFar,
        CommanderMoving,
        NotQuiet,
        Pause,
        NothingToDo,
    }

    /// <summary>
    /// Walking is the zero member, so a default IdlePhase reads as Walking rather than as an empty
    /// state.
    /// </summary>
    public enum IdlePhase : byte
    {
        Walking = 0,
        Settling,
        Dwelling,
    }

    public enum IdleEnd : byte
    {
        None = 0,
        Done,
        Failed,
        TimedOut,
        Interrupted,
    }

    public enum IdleInterrupt : byte
    {
        None = 0,
        Disabled,
        Danger,
        Conversation,
        Order,
        ChooserJob,
        Bedtime,
        Weather,
        RoleChanged,
        Held,
        Gap,
        TooFar,
        CommanderMoved,
        PlayerBusy,
        CommanderGone,
    }

    public enum IdleRole : byte
    {
        None = 0,
        Post,
        FollowHold,
    }

    public enum IdleBiome : byte
    {
        Unknown = 0,
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
        AshLands,
        DeepNorth,
    }

    public enum IdleLookKind : byte
    {
        Station = 0,
        Chest,
        Fire,
        Garden,
    }

    public enum IdleSitPlace : byte
    {
        Seat = 0,
        Fire,
    }

    /// <summary>
    /// Each warning is its own bit, so several can be combined in one byte. LowFood | NoChest is 1
    /// + 8 = 9, and None (0) means no warnings at all.
    /// </summary>
    [Flags]
    public enum IdleWarn : byte
    {
        None = 0,
        LowFood = 1,
        NoFuel = 2,
        NoHammer = 4,
        NoChest = 8,
        AnimalsHungry = 16,
        NoStation = 32,
    }

    /// <summary>
    /// Everything the brief reads about the world.
    /// </summary>
    public struct IdleFacts
    {
        /// <summary>
        /// A default IdleFacts has every bool false, every number zero, Role None and Now at 0.
        /// </summary>
        public double Now;
        public bool Enabled;
        public bool Ready;
        public IdleRole Role;
        public bool ChooserOff;
        public bool ChooserWorks;
        public AutoWorkReason ChooserReason;
        public double ChooserAgeSeconds;
        public bool Danger;
        public bool OrderOpen;
        public bool Conversation;
        public bool Held;
        public float DayFraction;
        public bool TimeSkipping;
        public bool Raining;
        public float QuietSeconds;
        public float RequiredQuietSeconds;
        public bool HasHome;
        public float DistanceToHome;
        public float CommanderMeters;
        public float CommanderStillSeconds;
        public bool PlayerBusy;
        public bool SeatAvailable;
        public bool FireAvailable;
        public bool LookAvailable;
    }

    /// <summary>
    /// Apart from Now, every field is a flag, so a default IdleProgress reports nothing as having
    /// happened.
    /// </summary>
    public struct IdleProgress
    {
        public double Now;
        public bool Enabled;
        public bool Danger;
        public bool Conversation;
        public bool NewCommand;
        public bool OrderOpen;
        public bool ChooserJob;
        public bool Bedtime;
        public bool Raining;
        public bool RoleChanged;
        public bool Held;
        public bool Gap;
        public bool TooFar;
        public bool CommanderMoved;
        public bool CommanderGone;
        public bool PlayerBusy;
        public bool Arrived;
        public bool Stalled;
        public bool Seated;
        public bool StoodUp;
    }
}
