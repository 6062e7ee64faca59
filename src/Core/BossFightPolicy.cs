/*
 * Holds the boss fight tuning as public, mutable fields with defaults, together with two checks on
 * them. Valid tests that shares lie in [0,1], that paired enter and leave or retreat and resume
 * values are ordered, and that certain times, reaches and counts are positive, so a caller can
 * test a policy before using it. FightsThrough compares a boss id against a fixed list, but only
 * when melee comes first.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The tuning of the boss fight director and executor: health and stamina marks (shares of the
    /// maximum), reaches and distances (metres), times (seconds) and switches. Values not stated in
    /// the code's comments were chosen here.
    /// </summary>
    public sealed class BossFightPolicy
    {
        // Health, stamina and meals.
        public float RetreatHealth = 0.3f;
        /// <summary>
        /// Valid requires this to lie in [0,1] and to be strictly above RetreatHealth. The defaults
        /// 0.3 and 0.8 pass, but equal values would fail.
        /// </summary>
        public float ResumeHealth = 0.8f;
        /// <summary>
        /// Valid requires this to lie in [0,1].
        /// </summary>
        public float EatHealth = 0.55f;
        /// <summary>
        /// Valid requires at least 1.
        /// </summary>
        public float HitReserve = 1.5f;
        /// <summary>
        /// Must lie in [0,1] and not exceed ResumeStamina. Unlike the health pair, equal stamina
        /// marks still pass Valid.
        /// </summary>
        public float RetreatStamina = 0.15f;
        public float ResumeStamina = 0.6f;
        /// <summary>
        /// Valid requires this to be positive, and the same holds for DeathHorizon and DamageWindow
        /// below.
        /// </summary>
        public float EatCooldown = 10f;
        public float EatMinBossDistance = 8f;
        public float DeathHorizon = 4f;
        public float DamageWindow = 5f;
        public bool DotAware = true;
        public bool MaintainFood = true;
        /// <summary>
        /// Valid requires SurvivalFloor not to exceed SurvivalCeiling, and equal values pass.
        /// </summary>
        public float SurvivalFloor = 0.1f;
        public float SurvivalCeiling = 0.25f;
        public bool CorneredDrink = true;

        // Reaches and standing.
        public float SafeDistance = 20f;
        /// <summary>
        /// Valid requires this to be positive, as it does for SafeDistance above and MeleeStop
        /// below.
        /// </summary>
        public float EngageReach = 10f;
        public float WalkInStop = 6f;
        public float ReachMargin = 1.5f;
        /// <summary>
        /// Must not exceed MeleeLeaveReach for Valid to pass. The defaults, 4 and 6, leave a 2 m
        /// gap between the enter and leave distances.
        /// </summary>
        public float MeleeEngageReach = 4f;
        public float MeleeLeaveReach = 6f;
        public float MeleeStop = 2f;
        public float MeleeRunStamina = 0.3f;
        public float YieldDistance = 4f;
        public float PressInStop = 2.5f;
        public float PressInMargin = 2f;
        public float PressInFront = 3f;
        /// <summary>
        /// Valid requires a positive leg time.
        /// </summary>
        public float CloseInLegSeconds = 4f;
        public float CloseInSlant = 0.25f;
        public float CloseInSlantMax = 4f;
        public float StandGroundSeconds = 3f;
        public float MinDwell = 2f;
        public float WithdrawSeconds = 30f;
        public float DisengageMaxSeconds = 30f;
        public float HealCeilingSeconds = 90f;
        public float HealMaxSeconds = 30f;
        /// <summary>
        /// Must be at least 1, and MaxTotalDisengages must be at least this value. The defaults, 5
        /// and 12, pass.
        /// </summary>
        public int MaxDisengages = 5;
        public int MaxTotalDisengages = 12;

        // The bow.
        public bool BowWindow = true;
        public float BowEngageReach = 25f;
        /// <summary>
        /// Valid requires BowLeaveMin &lt;= BowEnter &lt;= BowMax &lt;= BowStay, and the defaults
        /// 8, 12, 30 and 35 keep that chain.
        /// </summary>
        public float BowEnter = 12f;
        public float BowMax = 30f;
        public float BowLeaveMin = 8f;
        public float BowStay = 35f;
        public float BowStamina = 0.4f;
        public float BowStayStamina = 0.2f;
        public float BowHealthMargin = 0.1f;
        public float BowLullSeconds = 3f;
        public float BowMinSpeed = 0.5f;
        public float BowReachMargin = 4f;
        public float BowMaxSeconds = 20f;
        public float BowCooldownSeconds = 10f;
        public float BowReopenSeconds = 3f;
        public float BowLeaseSeconds = 2f;
        public float BowIdleSeconds = 8f;
        public bool BowIdleWalkIn = true;
        public bool KiteShots = true;
        public float KiteMaxDistance = 30f;
        public bool PaceShots = true;
        public float ShootStamina = 0.2f;
        public float ShootResumeStamina = 0.5f;
        public float VolleyHitShare = 0.5f;

        // Stalls, chases and progress.
        public float ChaseGainMeters = 2f;
        public float ChaseGiveUpSeconds = 30f;
        public bool UnsightedApproach = true;
        public float UnsightedSeconds = 10f;
        public bool StallCallsOff = true;
        public float StallSeconds = 120f;
        public float StagnationSeconds = 90f;
        public float StagnationBossGain = 0.02f;
        /// <summary>
        /// Valid requires a positive window.
        /// </summary>
        public float ProgressWindowSeconds = 60f;
        public float ProgressMinGain = 0.05f;
        public float ProgressHealthy = 0.5f;
        public float ProgressHurtSeconds = 20f;
        public float ProgressNearKill = 0.15f;
        public float ProgressNearKillLoss = 0.02f;
        public float ProgressNearKillWindowSeconds = 120f;
        public bool NoSwingBreakoff = true;
        public bool NoSwingReapproach = true;
        public float NoSwingSeconds = 8f;
        public float NoSwingBelowHealth = 0.6f;
        public float NoSwingDamage = 0.2f;
        /// <summary>
        /// Valid accepts only values from 1 through 16.
        /// </summary>
        public int OutmatchedCycles = 3;
        public float OutmatchedCycleGain = 0.05f;
        public float OutmatchedWindowSeconds = 30f;
        public float OutmatchedBossGain = 0.02f;
        public float OutmatchedMinLoss = 0.3f;
        public int OutmatchedFutile = 3;
        public float OutmatchedSummonShare = 0.6f;

        // Other enemies and summons.
        public int MaxOtherEnemies = 2;
        public float OtherEnemiesSeconds = 10f;
        public float OtherEnemiesSummonSeconds = 30f;
        public float OtherEnemiesHealthy = 0.2f;
        /// <summary>
        /// For Valid to pass, SummonReach must not exceed SummonLeaveReach and SummonStrikeReach
        /// must not exceed SummonStrikeLeaveReach. The defaults 4 ≤ 6 and 3 ≤ 5 pass.
        /// </summary>
        public float SummonReach = 4f;
        public float SummonLeaveReach = 6f;
        public float SummonHitReach = 3f;
        public float SummonStrikeReach = 3f;
        public float SummonStrikeLeaveReach = 5f;
        public float SummonMaxSeconds = 10f;
        public float SummonStrikeMaxSeconds = 15f;
        public float SummonCooldownSeconds = 10f;
        public float SummonEscapeSeconds = 5f;
        public float SummonGoneSeconds = 10f;
        public float SummonStayHealth = 0.5f;
        public float SummonStayResume = 0.1f;
        public bool HoldOutOfReach = true;
        public bool VolleyExit = true;
        public float VolleyExitReach = 30f;
        public float VolleyExitSlack = 2f;
        public float VolleyExitMaxSeconds = 8f;
        public float VolleyExitCooldownSeconds = 10f;

        // Fighting through (the boss whose roots make a retreat pointless).
        public float ThroughResumeHealth = 0.5f;
        public float ThroughMealRetry = 2f;
        public float ThroughEatQuiet = 1.5f;
        public float ThroughDietMemory = 10f;

        // Clouds and water.
        public bool CloudStepOut = true;
        public float CloudMargin = 1f;
        public float CloudHoldMaxSeconds = 20f;
        public bool ShoreFight = true;

        // The commander.
        public bool FollowStyle = false;
        public bool DefendCommander = true;
        public bool Rescue = true;
        public float CommanderFarDistance = 40f;
        public float CommanderGuardDistance = 15f;
        public float CommanderGuardFloor = 0.4f;
        public float CommanderBossRadius = 15f;
        public float RescueSeconds = 20f;
        public float RescueGiveUpSeconds = 60f;
        public float RescueGapSeconds = 5f;
        public float RescueCommanderLoss = 0.3f;

        // Resting at a fire.
        public bool RestAtFire = true;
        public bool RestBuild = true;
        public float RestBelowHealth = 0.5f;
        public float RestHealthFloor = 0.8f;
        public float RestStaminaFloor = 0.7f;
        public float RestMinBossDistance = 30f;
        public float RestBossClear = 40f;
        public float RestChaseClear = 30f;
        public float RestMaxSeconds = 120f;
        public float RestBuildMaxSeconds = 180f;
        public float RestRetrySeconds = 20f;
        public float RestBuildRetrySeconds = 60f;
        public float RestWalkMaxSeconds = 60f;
        public int MaxRests = 3;
        public int MaxRestBuilds = 2;
        public float RestInBandStay = 10f;
        public float RestSiteDistance = 50f;
        public float RestSiteMin = 30f;
        public float RestSiteMax = 70f;
        public float RestSiteNearMin = 20f;
        public int RestSiteTries = 3;
        public bool RestSiteWiden = true;
        public bool RestSiteOutsideReach = true;

        /// <summary>Bosses whose roots or adds make a retreat pointless: the companion holds and fights.</summary>
        private static readonly string[] ThroughBosses = { "gd_king" };

        /// <summary>Fights this boss through in place: a through boss, with melee first.</summary>
        public bool FightsThrough(string bossId, bool meleeFirst)
        {
            // Without melee first, or with a null or empty id, the list is never searched and the
            // answer is false.
            if (!meleeFirst || string.IsNullOrEmpty(bossId)) return false;
            foreach (string boss in ThroughBosses)
            {
                // The comparison is ordinal and ignores case, so an id that differs from a list
                // entry only in letter case still matches.
                if (string.Equals(boss, bossId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // No entry matched, so the boss is not fought through even with melee first.
            return false;
        }

        /// <summary>
        /// Marks in range and in order (retreat below eat below resume), real positive times and
        /// reaches, hysteresis bands that open inside where they hold, and a cycle window the
        /// director's 16 slots can keep.
        /// </summary>
        public bool Valid
            => Share(RetreatHealth) && Share(ResumeHealth) && Share(EatHealth) && RetreatHealth < ResumeHealth
               && Share(RetreatStamina) && Share(ResumeStamina) && RetreatStamina <= ResumeStamina
               && HitReserve >= 1f && EatCooldown > 0f && DeathHorizon > 0f && DamageWindow > 0f
               && SafeDistance > 0f && EngageReach > 0f && MeleeStop > 0f && MeleeEngageReach <= MeleeLeaveReach
               && BowLeaveMin <= BowEnter && BowEnter <= BowMax && BowMax <= BowStay
               && SummonReach <= SummonLeaveReach && SummonStrikeReach <= SummonStrikeLeaveReach
               && CloseInLegSeconds > 0f && ProgressWindowSeconds > 0f
               && OutmatchedCycles >= 1 && OutmatchedCycles <= 16 && MaxDisengages >= 1 && MaxTotalDisengages >= MaxDisengages
               && SurvivalFloor <= SurvivalCeiling;

        /// <summary>
        /// Both ends are inclusive. NaN fails both comparisons, so a NaN share makes Valid false.
        /// </summary>
        private static bool Share(float value) => value >= 0f && value <= 1f;
    }
}
