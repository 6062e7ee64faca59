/*
 * Holds every hunt tunable as a public mutable field with a default, and Valid checks the numeric
 * ones together. Each float must be finite and inside a fixed range. Several bounds refer to other
 * fields, so changing one value can invalidate another: EngageDistance must not exceed
 * SenseRadius, BowEngageDistance sits between the two, and each resume ratio must be at least its
 * matching minimum. The defaults shown pass every check.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Hunt policy and validation rules.</summary>
    public sealed class HuntPolicy
    {
        /// <summary>
        /// Valid does not check any of the booleans; every combination passes.
        /// </summary>
        public bool AllowNight;
        public bool AllowStorm;

        /// <summary>
        /// Bounds are inclusive. Other dependent pairs: MaxShootingSeconds at least
        /// MaxChaseSeconds, TrackRadius at least SenseRadius, DropWaitMaxSeconds at least
        /// DropWaitSeconds, DangerAbort at most DangerStandoff, SenseRestSeconds at least
        /// SenseRetrySeconds, FlankStartMeters at least FlankRadius, and UnknownKillBudget from
        /// MinKillBudget up to 400.
        /// </summary>
        public bool Valid =>
            Finite(SenseRadius, 5f, 100f) &&
            Finite(EngageDistance, 3f, SenseRadius) &&
            Finite(BowEngageDistance, EngageDistance, SenseRadius) &&
            Finite(ObserveInterval, .1f, 5f) &&
            Finite(MaxChaseSeconds, 5f, 600f) &&
            Finite(MaxChaseMeters, 5f, 300f) &&
            Finite(LostGraceSeconds, 0f, 60f) &&
            Finite(MinClosingSpeed, 0f, 10f) &&
            Finite(ClosingWindowSeconds, 1f, 120f) &&
            Finite(PermitLeaseSeconds, 1f, 120f) &&
            MaxLevel is >= 1 and <= 10 &&
            Finite(MinHealthRatio, .1f, .95f) &&
            Finite(ResumeHealthRatio, MinHealthRatio, 1f) &&
            Finite(MinStaminaRatio, 0f, .9f) &&
            Finite(ResumeStaminaRatio, MinStaminaRatio, 1f) &&
            Finite(SearchSeconds, 1f, 600f) &&
            Finite(ShotPatienceSeconds, 2f, 120f) &&
            Finite(FleeCooldownSeconds, 0f, 120f) &&
            MaxMissedShots is >= 1 and <= 100 &&
            Finite(ShotResolveSeconds, .3f, 10f) &&
            Finite(MaxShootingSeconds, MaxChaseSeconds, 600f) &&
            Finite(TrackRadius, SenseRadius, 150f) &&
            Finite(LootWindowSeconds, 5f, 600f) &&
            Finite(LootRadius, 2f, 30f) &&
            Finite(PickupReach, .5f, 3f) &&
            Finite(DropWaitSeconds, 2f, 120f) &&
            Finite(DropWaitMaxSeconds, DropWaitSeconds, 300f) &&
            Finite(DangerStandoff, 5f, 100f) &&
            Finite(DangerAbort, 3f, DangerStandoff) &&
            MaxFailedChases is >= 1 and <= 100 &&
            MaxOwedLoot is >= 0 and <= 16 &&
            Finite(KillBudgetFactor, 1f, 20f) &&
            MinKillBudget is >= 1 and <= 200 &&
            UnknownKillBudget >= MinKillBudget && UnknownKillBudget <= 400 &&
            Finite(SightMemorySeconds, 0f, 300f) &&
            MaxSightMemory is >= 1 and <= 64 &&
            Finite(SenseIntervalSeconds, .1f, 30f) &&
            SenseMaxAnimals is >= 1 and <= 128 &&
            SensePathChecks is >= 1 and <= 16 &&
            SensePathQueries is >= 1 and <= 16 &&
            Finite(SensePathTtlSeconds, 0f, 120f) &&
            Finite(SenseKeepMeters, 0f, 100f) &&
            Finite(SenseMaxPathMeters, 30f, 5000f) &&
            Finite(SenseRetrySeconds, 0f, 120f) &&
            Finite(SenseRestSeconds, SenseRetrySeconds, 3600f) &&
            Finite(SenseStuckSeconds, 2f, 300f) &&
            Finite(SenseStuckMeters, .5f, 50f) &&
            Finite(SenseRunBeyond, 0f, 500f) &&
            Finite(BoltSpeed, .1f, 20f) &&
            Finite(CalmWaitSeconds, 1f, 600f) &&
            Finite(CalmBlindSeconds, 0f, 120f) &&
            Finite(QuietRadius, 0f, 200f) &&
            MaxCalmWaits is >= 0 and <= 50 &&
            Finite(BlindFollowMeters, 0f, 200f) &&
            Finite(BlindFollowSeconds, 0f, 120f) &&
            Finite(DefaultSightMeters, 1f, 200f) &&
            Finite(StalkMargin, 0f, 50f) &&
            Finite(StalkHoldSeconds, 0f, 120f) &&
            Finite(FlightMeters, 10f, 500f) &&
            Finite(FlightSideDegrees, 0f, 90f) &&
            Finite(FlankRadius, 5f, 150f) &&
            Finite(FlankStartMeters, FlankRadius, 300f) &&
            Finite(FlankSeconds, 0f, 600f) &&
            Finite(ShotAlertMeters, 0f, 100f) &&
            Finite(SightStepGraceSeconds, .2f, 30f) &&
            Finite(SightStepMeters, .5f, 20f) &&
            Finite(SightStepMinMeters, 1f, 30f) &&
            Finite(SightStepMaxSeconds, 2f, 120f) &&
            Finite(SightFailRestSeconds, 0f, 600f) &&
            Finite(ClearShotRestSeconds, 0f, 60f) &&
            Finite(StalkNoHoldMeters, 0f, 20f);

        // Guard against NaN/Infinity and out-of-range values.
        private static bool Finite(float v, float lo, float hi)
            => !float.IsNaN(v) && !float.IsInfinity(v) && v >= lo && v <= hi;

        /// <summary>
        /// EngageDistance is HuntChase's fallback engage range, and StopDistance holds at 80% of
        /// it, so 13 gives 10.4 m. With a loaded bow the larger of the two engage distances
        /// applies, so 19 gives a 15.2 m stop.
        /// </summary>
        public float SenseRadius = 28, EngageDistance = 13, BowEngageDistance = 19, ObserveInterval = .5f;
        /// <summary>
        /// Read by HuntChase.Update: a 40 s budget, a 50 m leash from the chase origin, 6 s allowed
        /// without sight, and at least 0.25 per second of closing over each 9 s window.
        /// </summary>
        public float MaxChaseSeconds = 40, MaxChaseMeters = 50, LostGraceSeconds = 6, MinClosingSpeed = .25f, ClosingWindowSeconds = 9;
        /// <summary>
        /// HuntPermitRules also clamps any lease to 120 s, the same as the upper bound here.
        /// </summary>
        public float PermitLeaseSeconds = 8;
        /// <summary>
        /// Admit rejects any sighting whose Level is above this.
        /// </summary>
        public int MaxLevel = 2;
        public float MinHealthRatio = .55f, ResumeHealthRatio = .7f;
        public float MinStaminaRatio = .25f, ResumeStaminaRatio = .5f;
        public float SearchSeconds = 25;
        public float ShotPatienceSeconds = 8, FleeCooldownSeconds = 8;
        public int MaxMissedShots = 24;
        /// <summary>
        /// While shooting, Update allows the larger of this and MaxChaseSeconds; because Valid
        /// requires this to be at least MaxChaseSeconds, that is always this value on a valid
        /// policy.
        /// </summary>
        public float ShotResolveSeconds = 1.5f, MaxShootingSeconds = 90;
        /// <summary>
        /// Admit widens the sense radius to the larger of this and SenseRadius, but only for the
        /// tracked id.
        /// </summary>
        public float TrackRadius = 45;
        public float LootWindowSeconds = 60, LootRadius = 9, PickupReach = 1.6f;
        public float DropWaitSeconds = 15, DropWaitMaxSeconds = 45;
        /// <summary>
        /// Imminent counts a menace within DangerAbort as an immediate threat.
        /// </summary>
        public float DangerStandoff = 22, DangerAbort = 14;
        public int MaxFailedChases = 6;
        /// <summary>
        /// TryNextInRange finds nothing when this is false.
        /// </summary>
        public bool ShootBeforeLoot = true;
        public int MaxOwedLoot = 4;
        /// <summary>
        /// When false, TryNextInRange skips alerted animals.
        /// </summary>
        public bool ShootStartled = true;
        public bool SenseAllPrey = true;
        public float SenseIntervalSeconds = 1;
        public int SenseMaxAnimals = 24;
        public int SensePathChecks = 3;
        public int SensePathQueries = 2;
        public float SensePathTtlSeconds = 6;
        public float SenseKeepMeters = 12;
        public float SenseMaxPathMeters = 800;
        public float SenseRetrySeconds = 8, SenseRestSeconds = 90;
        public float SenseStuckSeconds = 14, SenseStuckMeters = 3;
        /// <summary>
        /// UseRunToSensed runs only toward points farther away than this.
        /// </summary>
        public float SenseRunBeyond = 45;
        // How many kills the owed loot is worth.
        public float KillBudgetFactor = 3;
        public int MinKillBudget = 8;
        /// <summary>
        /// Returned as the kill budget when the per-kill rate is zero, negative or NaN.
        /// </summary>
        public int UnknownKillBudget = 24;
        /// <summary>
        /// Prune drops sightings older than this, and MaxSightMemory caps how many entries Remember
        /// keeps.
        /// </summary>
        public float SightMemorySeconds = 20;
        public int MaxSightMemory = 12;
        public bool CalmHerd = true;
        public float BoltSpeed = 1.5f;
        public float CalmWaitSeconds = 30, CalmBlindSeconds = 8;
        public float QuietRadius = 40;
        public int MaxCalmWaits = 4;
        public float BlindFollowMeters = 30, BlindFollowSeconds = 20;
        public bool Sneak = true;
        public float DefaultSightMeters = 25, StalkMargin = 4, StalkHoldSeconds = 12;
        public bool HerdInward = true;
        public float FlightMeters = 100, FlightSideDegrees = 40;
        public float FlankRadius = 34, FlankStartMeters = 70, FlankSeconds = 60;
        public bool GuardLootWalk = true;
        public float ShotAlertMeters = 15;
        public bool SightStep = true;
        public float StalkNoHoldMeters = 1.5f;
        public float SightStepGraceSeconds = 1.5f, SightStepMeters = 3, SightStepMinMeters = 6;
        public float SightStepMaxSeconds = 14;
        public float SightFailRestSeconds = 30;
        public bool ClearShotRelease = true;
        public float ClearShotRestSeconds = 1;
    }
}
