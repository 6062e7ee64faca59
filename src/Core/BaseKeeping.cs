/*
 * Declares a static class of limits and timings, a facts struct of inputs for one decision, and
 * enums for mode, phase, production state, reasons and visit end. No methods are present.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// All members are const, so their values are copied into callers at compile time. For scale,
    /// HorizonSeconds of 600 spans 20 ObservationSeconds windows of 30, and MaximumScheduleSeconds
    /// of 86400 is 24 hours.
    /// </summary>
    public static class BaseKeepingBudget
    {
        public const int MaximumStations = 32;
        public const int MaximumReceipts = 128;
        public const int MaximumUnits = 32;
        public const int MaximumFuel = 1000;
        public const int WoodReserve = 2;
        public const double ObservationSeconds = 30d;
        public const double HorizonSeconds = 600d;
        public const double JobSeconds = 60d;
        public const double MaximumScheduleSeconds = 86400d;
        public const float InteractionMeters = 2.5f;
        public const double FuelStepTolerance = 0.001;
    }
    /// <summary>
    /// A default value has Key null, every flag false, and Fuel, Distance, Held, Reserve and both
    /// times at zero.
    /// </summary>
    public struct BaseKeepingFacts
    {
        public string Key;
        public float Fuel;
        public float Distance;
        public double ObservedAt;
        public double Now;
        public bool Enabled;
        public bool RefuelRight;
        public bool Owned;
        public bool Visible;
        public bool GameAccess;
        public bool InventoryReady;
        public bool Danger;
        public bool Attended;
        public bool SafeFireArea;
        public bool Burning;
        public bool NearBed;
        public bool NearWork;
        public int Held;
        public int Reserve;
    }
    public enum BaseKeepingMode : byte
    {
        Disabled,
        RecoveryOnly,
        Enabled
    }
    /// <summary>
    /// Phases are numbered from Prepared at 0 to RolledBack at 4 in declaration order, so an unset
    /// phase reads as Prepared.
    /// </summary>
    public enum BaseKeepingPhase : byte
    {
        Prepared,
        Debited,
        Verified,
        Held,
        RolledBack
    }
    public enum BaseKeepingProductionState : byte
    {
        Planning,
        Waiting,
        Completed,
        AlreadySatisfied,
        Blocked,
        Cancelled
    }
    public enum BaseKeepingReason : byte
    {
        None,
        Disabled,
        Forbidden,
        Invalid,
        Stale,
        NotOwned,
        NotVisible,
        AccessDenied,
        Busy,
        Danger,
        Unattended,
        UnsafeFireArea,
        Unsupported,
        Full,
        EnoughFuel,
        Reserve,
        NoStock,
        Pending,
        NotSaved,
        NoNativeDelta,
        Replay,
        Cancelled
    }
    public enum BaseKeepingVisitEnd : byte
    {
        Continue,
        EndDone,
        EndUnsaved
    }
}
