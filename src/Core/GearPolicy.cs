namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class GearPolicy
    {
        /// <summary>
        /// ResistanceWinThreshold 0.35 is more than twice this 0.15 bar.
        /// </summary>
        public const float WinThreshold = 0.15f;

        /// <summary>Shortest interval between two hand changes outside combat, seconds.</summary>
        public const float MinHandsInterval = 6f;

        /// <summary>Shortest interval between two armour changes outside combat, seconds.</summary>
        public const float MinArmorInterval = 20f;

        /// <summary>Shortest interval between two quiver changes outside combat, seconds.</summary>
        public const float MinAmmoInterval = 3f;

        /// <summary>
        /// 1.2 is a fifth of MinHandsInterval 6.
        /// </summary>
        public const float ForcedInterval = 1.2f;

        public const float BowEnterInterval = 2.5f;

        /// <summary>
        /// RangedEnterDistance 9 and LeaveDistance 4 are 5 apart, and ShooterEnterDistance 6 sits
        /// between them.
        /// </summary>
        public const float RangedEnterDistance = 9f;

        public const float ShooterEnterDistance = 6f;

        public const float LeaveDistance = 4f;

        public const float MaxBowDistance = 12f;

        public const float StayExtra = 6f;

        public const float DefaultReach = 2f;

        public const float NoApproachMargin = 1.5f;

        public const float BowSwapSeconds = 4f;

        /// <summary>
        /// 26 is more than twice MaxBowDistance 12.
        /// </summary>
        public const float HuntBowDistance = 26f;

        /// <summary>
        /// The boss bow values are enter 6, leave 4.5, max 12 and stay 13.5, so stay exceeds max by
        /// 1.5.
        /// </summary>
        public const float BossBowEnter = 6f;

        public const float BossBowMax = 12f;

        public const float BossBowLeave = 4.5f;

        public const float BossBowStay = 13.5f;

        /// <summary>
        /// Bow cycle of 2 seconds against BossMeleeCycleSeconds 1.5.
        /// </summary>
        public const float BossBowCycleSeconds = 2f;

        public const float BossMeleeCycleSeconds = 1.5f;

        public const float BossBowAdvantage = 1.5f;

        public const float MinRangedFraction = 0.6f;

        /// <summary>Swings until a weapon counts as worn down.</summary>
        public const float FullSwings = 4f;

        /// <summary>Uses until a shield counts as worn down.</summary>
        public const float FullUses = 20f;

        public const float DefenseWeight = 0.35f;

        public const float PerExtraOpponent = 0.25f;

        public const float LowHealthBoost = 1.4f;

        /// <summary>Below this health fraction <see cref="LowHealthBoost"/> applies.</summary>
        public const float LowHealthFraction = 0.5f;

        public const float DefaultExpectedHit = 25f;

        /// <summary>Below this durability fraction a piece counts as broken.</summary>
        public const float LowDurabilityFraction = 0.1f;

        /// <summary>Score multiplier for a piece below the durability threshold.</summary>
        public const float LowDurabilityFactor = 0.85f;

        public const float CarryPenaltyFrom = 0.85f;

        public const float CarryPenaltyScale = 2f;

        /// <summary>Combat re-evaluation interval.</summary>
        public const float CombatEvaluateInterval = 0.5f;

        /// <summary>Quiet re-evaluation interval while nobody is near.</summary>
        public const float SafeEvaluateInterval = 4f;

        public const float MaxEquipDelay = 2.5f;

        public const float ResistanceWinThreshold = 0.35f;

        /// <summary>
        /// 12 lies between MinHandsInterval 6 and MinArmorInterval 20.
        /// </summary>
        public const float MinResistanceInterval = 12f;

        public const float FrostCoverValue = 30f;

        public const float SetBaseValue = 4f;

        /// <summary>
        /// 30 equals FrostCoverValue and is half of MaxHazardValue 60.
        /// </summary>
        public const float SetFitValue = 30f;

        public const float ResistArmorInterval = 5f;

        public const float CombatResistMinGain = 10f;

        public const float MaxHazardValue = 60f;

        /// <summary>Candidates kept per body slot after the prefilter.</summary>
        public const int MaxArmorCandidates = 5;
    }
}
