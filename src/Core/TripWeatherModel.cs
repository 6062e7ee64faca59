/*
 * Declares the inputs and outputs for deciding whether weather and conditions allow a trip.
 * TripWeatherFacts carries the observed state, with Known flags beside the values they qualify.
 * TripWeatherAdvice and TripWeatherBiome are bit flags. TripWeatherActionContract and
 * TripWeatherNativeStartReceipt each pair a scope and an action context with timestamps.
 * TripWeatherReason names why a trip is held back or ready.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum TripKind : byte
    {
        LocalWork,
        Hunt,
        Boss,
        Dungeon,
        Mining,
        Travel,
    }

    public enum TripWeatherAction
    {
        None,
        Go,
        Wait,
        Return,
    }

    /// <summary>
    /// Every gate is a separate bool, so a default contract has all of them false and both times
    /// zero.
    /// </summary>
    public struct TripWeatherActionContract
    {
        public TripWeatherActionScope Scope;
        public bool Enabled;
        public bool OwnerConfirmed;
        public bool CommanderAuthority;
        public bool TripRightConfirmed;
        public bool InventoryReceiptClear;
        public bool ExecutorReady;
        public bool RouteVerified;
        public double ObservedAt;
        public double Now;
    }

    [Flags]
    public enum TripWeatherAdvice
    {
        None = 0,
        CheckActualState = 1,
        HealthFood = 2,
        StaminaFood = 4,
        FrostResistance = 8,
        DryShelter = 16,
        WaitForDaylight = 32,
        WaitForCalm = 64,
        ImproveVisibility = 128,
        WaitForEventEnd = 256,
        SafeRoute = 512,
        RemainInShelter = 1024,
        /// <summary>Wet: get the water off (dry at a fire or under a roof) before it chills.</summary>
        WaterCleansing = 2048,
        /// <summary>Cold: keep the body warm (fire, warm clothing, warming food).</summary>
        BodyWarmth = 4096,
    }

    /// <summary>
    /// All is 895, the OR of every named biome: 1+2+4+8+16+32+64 = 127, plus 256 and 512.
    /// </summary>
    [Flags]
    public enum TripWeatherBiome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895,
    }

    /// <summary>
    /// Biome is a flag value, so None (0) means no biome bit is set; a default facts value also has
    /// Enabled false.
    /// </summary>
    public struct TripWeatherFacts
    {
        public bool Enabled;
        public bool ObservationFresh;
        public bool DayNightKnown;
        public bool EventStateKnown;
        public bool VisibilityKnown;
        public TripWeatherBiome Biome;
        public string Environment;
        public string CurrentEvent;
        public bool Night;
        public bool NightPrepared;
        public bool VisibilityPoor;
        public bool FogObserved;
        public bool TripInProgress;
        public bool SafeReturnRoute;
        public bool SafeWaitingPlace;
        public bool ActualDanger;
        public bool ActualFreezing;
        public bool FrostProtectionKnown;
        public bool FrostProtected;
        public bool PermanentFrostProtection;
        public double ProtectionSeconds;
        public double PlannedTripSeconds;
        public float HealthFraction;
        public float StaminaFraction;
    }

    public struct TripWeatherNativeStartReceipt
    {
        public TripWeatherActionScope Scope;
        public TripWeatherAction Action;
        public bool NativeStartObserved;
        public double ObservedAt;
    }

    /// <summary>
    /// Disabled is 0 and Ready is 1, so a default reason reads as Disabled.
    /// </summary>
    public enum TripWeatherReason
    {
        Disabled,
        Ready,
        InvalidCatalog,
        UnknownObservation,
        UnknownBiome,
        InvalidResources,
        UnknownEvent,
        ActiveEvent,
        UnknownEnvironment,
        PhysicalDanger,
        NeedRecovery,
        FrostProtection,
        Night,
        Storm,
        PoorVisibility,
    }
}
