/*
 * Declares the haul trip vocabulary: phases, outcomes and command kinds; a command struct carrying
 * chest, prefab, task id, reason, amount and point; a tick struct with the time, the NPC point and
 * an interrupt; item categories; the facts a haul is judged on; refusals, task statuses and
 * triggers. Every enum here is byte-backed.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HaulPhase : byte
    {
        Idle = 0,
        Unloading = 1,
        Returning = 2,
        Done = 3,
    }

    /// <summary>
    /// TimedOut takes 5, which pushes Inconsistent to 6, unlike GoalTripOutcome.
    /// </summary>
    public enum HaulOutcome : byte
    {
        None = 0,
        Delivered = 1,
        Partial = 2,
        Nothing = 3,
        Aborted = 4,
        TimedOut = 5,
        Inconsistent = 6,
    }

    public enum HaulCommandKind : byte
    {
        Hold = 0,
        QueueLeg = 1,
        DriveEconomy = 2,
        AbortTask = 3,
        GoReturn = 4,
        Finish = 5,
    }

    /// <summary>
    /// A default HaulCommand is Hold, with null strings, Amount 0 and Point at its default.
    /// </summary>
    public struct HaulCommand
    {
        public HaulCommandKind Kind;
        public string Chest;
        public string Prefab;
        public string TaskId;
        public string Reason;
        public int Amount;
        public HaulPoint Point;
    }

    public struct HaulTick
    {
        public double Now;
        public HaulPoint Npc;
        public bool Interrupted;
        public string InterruptReason;
    }

    public enum HaulCategory : byte
    {
        Material = 0,
        Food = 1,
        Weapon = 2,
        Armor = 3,
        Tool = 4,
        Ammo = 5,
        Trophy = 6,
        Other = 7,
        /// <summary>
        /// Resource is another name for Material, at value 0.
        /// </summary>
        Resource = Material,
    }

    /// <summary>
    /// A zeroed HaulFacts has every flag false and both Now and CooldownUntil at 0.
    /// </summary>
    public struct HaulFacts
    {
        public bool Explicit;
        public bool AutoAllowed;
        public bool EconomyReady;
        public bool EconomyBusy;
        public bool ChainActive;
        public bool InventoryLocked;
        public bool Danger;
        public bool ModeOk;
        public bool AutoModeOk;
        public bool Overloaded;
        public bool Faulted;
        public double Now;
        public double CooldownUntil;
    }

    public enum HaulRefusal : byte
    {
        None = 0,
        NotReady = 1,
        Danger = 2,
        WrongMode = 3,
        Busy = 4,
        ChainActive = 5,
        Forbidden = 6,
        NotNeeded = 7,
        TripBudget = 8,
        NoProgress = 9,
        Cooldown = 10,
        Faulted = 11,
        NoCargo = 12,
        NoChest = 13,
        ChestFull = 14,
        TooFar = 15,
        Active = 16,
    }

    public enum HaulTaskStatus : byte
    {
        Accepted = 0,
        Running = 1,
        Interrupted = 2,
        Blocked = 3,
        Completed = 4,
        Cancelled = 5,
        Failed = 6,
    }

    public enum HaulTrigger : byte
    {
        None = 0,
        Ordered = 1,
        Overload = 2,
        QuotaComplete = 3,
    }
}
