namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The distances nest as 25 m margin &lt; 60 m failed-site radius &lt; 70 m minimum site &lt;
    /// 150 m default far.
    /// </summary>
    public static class LongTripBudget
    {
        /// <summary>Below this a build site is inside the checked range anyway: there is nothing to scout.</summary>
        public const float MinSiteMeters = 70f;

        /// <summary>
        /// At 0.45 s/m, the walk for 150 m alone comes to 67.5 s, which is still below the 120 s
        /// MinWorkSeconds.
        /// </summary>
        public const float DefaultFarMeters = 150f;

        /// <summary>Beyond the site on the mission's own ray, where the searching anchor goes.</summary>
        public const float SiteMarginMeters = 25f;

        public const float PlayerSlackMeters = 5f;

        public const float BaseArrivalMeters = 45f;

        /// <summary>What one leg costs in waiting, whatever its length.</summary>
        public const double LegBaseSeconds = 30d;

        /// <summary>Generous on purpose: a timeout between a working companion and a correct one scraps a good site.</summary>
        public const double WalkSecondsPerMeter = 0.45d;

        /// <summary>No trip is shorter than its own work, whatever the walk comes to.</summary>
        public const double MinWorkSeconds = 120d;

        /// <summary>
        /// 180 s of waiting covers 180 of the 1 s ask intervals.
        /// </summary>
        public const double LeaseWaitSeconds = 180d;

        public const double LeaseAskSeconds = 1d;

        public const int MinTreesAtSite = 8;

        public const int MaximumSiteAttempts = 3;

        public const float ClusterRadiusMeters = 28f;

        /// <summary>
        /// A looked site that found too little is not rejected: its space is
        /// remembered and the search asks past it. This must stay well below
        /// the minimum site distance or the far loop has nowhere left to go.
        /// </summary>
        public const float FailedSiteRadiusMeters = 60f;

        public const float AvoidRadiusMeters = 45f;

        public const int MaximumCandidatePoints = 20000;

        public const int MaximumAvoidPoints = 64;

        /// <summary>The player's dying seconds prove nothing once they are respawned and running back.</summary>
        public const double DangerCalmSeconds = 45d;

        public const int MaximumAutoResumes = 3;

        /// <summary>
        /// This is a fraction of full health: 0.6 of 200 is 120.
        /// </summary>
        public const float CalmHealthFraction = 0.6f;

        public const int DefaultFarAmount = 60;

        public const double ResumeGraceSeconds = 30d;

        public const int MaximumResumeAttempts = 2;

        /// <summary>
        /// TimeSpan ticks are 100 ns, so 30 × 86,400 s × 10,000,000 = 25,920,000,000,000.
        /// </summary>
        public const long MaximumRecordAgeTicks = 25920000000000L; // 30 days

        /// <summary>
        /// Counters are bounded at one million.
        /// </summary>
        public const int MaximumCounter = 1000000;
    }

    /// <summary>What a ledger answer said about the place the companion is carrying back.</summary>
    public struct LongTripDeliveryFacts
    {
        public bool NearSiteChest;
        public bool StagingConsent;
        public bool StagingAlreadyPlaced;
        public bool CommanderNearSite;
        public bool StagingBuildable;
        public bool BaseChestUsable;
        public bool RecallOk;
    }
}
