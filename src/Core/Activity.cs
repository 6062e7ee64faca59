/*
 * Declares byte-backed enums for causes, intents, reasons, tasks and weather notes, plus one
 * struct of public fields. The struct holds an intent, a task, two vitals ratios, many flags and a
 * free-text Detail. No methods are present, so all meaning comes from the code that fills and
 * reads these values.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ActivityCause : byte
    {
        None,
        VisibleThreat,
        Freezing,
        Hazard,
        WaterWithoutFooting,
        RecentDamage,
        NoKnownShelter,
        ShelterPathBlocked,
        NoHealingFood,
        TerrainInLine,
        SolidInLine,
        RestSeatedAtFire,
        RestSheltered,
        WaitSeated
    }
    /// <summary>
    /// A default ActivityFacts has Intent None, Task None, both ratios at zero, every flag false
    /// and Detail null, so a reader of Detail has to handle null.
    /// </summary>
    public struct ActivityFacts
    {
        public bool OwnershipHeld;
        public bool ExecutorReady;
        public bool ConversationOpen;
        public bool PlayerAnswerPending;
        public bool CommanderPresent;
        /// <summary>
        /// Intent and Task are separate fields and nothing ties them together. Intent can be Task
        /// while Task is still ActivityTask.None, for example in a default value where only Intent
        /// was set.
        /// </summary>
        public ActivityIntent Intent;
        public ActivityTask Task;
        public bool TaskSuspended;
        public bool TaskFinished;
        public bool VisibleThreat;
        public bool Freezing;
        public bool Hazard;
        public bool WaterWithoutFooting;
        public bool RecentDamage;
        /// <summary>
        /// HealthRatio and StaminaRatio are plain floats, and their type places no limit on their
        /// range.
        /// </summary>
        public float HealthRatio;
        public float StaminaRatio;
        public bool RecoveryRequired;
        public bool CriticalVitals;
        public bool ShelterRequired;
        public bool Cold;
        public bool Wet;
        public bool MayContinueDespiteWeather;
        public bool ShelterKnown;
        public bool ShelterPathBlocked;
        public bool RestingSafely;
        public bool RestingSeated;
        public bool RestingSheltered;
        public bool WaitingSeated;
        public bool HasHealingFood;
        public bool CanEatNow;
        public bool InventoryOverweight;
        public bool CapacityRefused;
        public bool ToolMissing;
        public bool ToolBroken;
        public bool PathBlocked;
        public bool NothingFound;
        public bool StrikeBlocked;
        public bool StrikeBlockedByTerrain;
        public bool Progress;
        public string Detail;
    }
    public enum ActivityIntent : byte
    {
        None,
        Follow,
        Stay,
        Guard,
        Retreat,
        Task
    }
    public enum ActivityReason : byte
    {
        Unknown,
        Working,
        FollowingPlayer,
        WaitingForCommand,
        Guarding,
        Retreating,
        Resting,
        RecoveringFromCold,
        RecoveringFromWet,
        RecoveringVitals,
        PausedForDanger,
        NoShelterAvailable,
        NoPathToTarget,
        NoToolOrToolBroken,
        InventoryFullOrOverweight,
        NothingFoundInCheckedArea,
        TaskFinished,
        WaitingForPlayerAnswer,
        ConversationOpen,
        CommanderAway,
        OwnershipLost,
        ExecutorNotReady,
        Stuck,
        StrikeObstructed
    }
    public enum ActivityTask : byte
    {
        None,
        Collect,
        Forage,
        Economy,
        Build,
        Scout,
        Other,
        /// <summary>
        /// GoalLoop comes after Other, so GoalLoop is 7 while Other is 6. Ordering by number does
        /// not put Other last.
        /// </summary>
        GoalLoop
    }
    public enum ActivityWeatherNote : byte
    {
        None,
        Cold,
        Wet
    }
}
