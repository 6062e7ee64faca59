namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// TripSeconds 240 is four minutes, and PendingGraceSeconds 120 is two.
    /// </summary>
    public static class HaulBudget
    {
        /// <summary>A chest is only usable within this distance of the companion.</summary>
        public const float MaximumChestDistance = 40f;

        public const float InteractionRadius = 2.5f;

        /// <summary>A return counts as reached inside this distance of the owner.</summary>
        public const float ReturnTolerance = 3f;

        public const int MaximumTripsPerTask = 6;

        public const int MaximumChestsPerTrip = 2;

        public const int MaximumLegsPerTrip = 6;

        /// <summary>Clock guard for every budgeted walking segment, in seconds.</summary>
        public const double TripSeconds = 240d;

        /// <summary>
        /// 90 seconds, which is shorter than the 240-second TripSeconds guard.
        /// </summary>
        public const double ReturnSeconds = 90d;

        public const double CooldownSeconds = 45d;

        public const double DecisionIntervalSeconds = 2d;

        public const double PendingGraceSeconds = 120d;

        public const int FoodKeepUnits = 2;
    }

    /// <summary>
    /// MaximumCounter equals GoalLoopBudget.MaximumCounter. SegmentCap 200 is a fifth of
    /// MaximumQuantity 1000.
    /// </summary>
    public static class HaulHomeBudget
    {
        public const int MaximumQuantity = 1000;
        public const int SegmentCap = 200;
        public const int MinimumSourcesAtSite = 4;
        public const int MaximumSiteMoves = 12;
        public const float FailedSiteRadiusMeters = 30f;
        public const float LocalReachMeters = 50f;
        public const double PortionStallSeconds = 300d;
        public const int MaximumRepairTries = 3;
        public const double RepairRetrySeconds = 30d;
        public const double SegmentRetrySeconds = 120d;
        public const int MaximumCounter = 1000000;
    }
}
