namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the daily routine reads about the companion and her world in one evaluation. Times are
    /// in seconds; distances are meters and NaN when unknown.
    /// </summary>
    public struct DailyRoutineInput
    {
        public float Now;
        /// <summary>0..1 through the game day; NaN when the time is not known.</summary>
        public float DayFraction;
        public bool TimeSkipping;
        public RoutinePermissions Permissions;
        public RoutineRole Role;
        public bool RoutineOwnsMission;
        public float SecondsSincePlayerCommand;
        public bool Ready;
        public bool VisibleThreat;
        public bool RecentDamage;
        public bool UnsafeEnvironment;
        public bool RequiresRecovery;
        public bool InWater;
        public bool Overloaded;
        public bool InventoryLocked;
        public bool ConversationOpen;
        public bool PerceptionLimited;
        public bool PathBlocked;
        public bool Hungry;
        public bool HasEdibleFood;
        public bool FollowForageConfigured;
        public bool SavedMissionPending;
        public bool MissionReturned;
        public bool HasHome;
        public float DistanceToHome;
        public float CommanderDistanceToHome;
        public float DistanceToPost;
        public int WorkCyclesToday;
        public bool HasSavedWorkFilter;
        /// <summary>The most the routine carries of the filtered resource; 0 for none.</summary>
        public int StockCap;
        public int TargetStock;
    }
}
