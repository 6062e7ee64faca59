namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The tuning of the boss campaign's steps. Values not stated in the code's comments were chosen here.
    /// </summary>
    public sealed class BossPolicy
    {
        /// <summary>How close, in metres, the companion must stand to use an altar.</summary>
        public float InteractRange = 3f;

        /// <summary>
        /// The share of health and stamina a fight may start with; a rest before the boss never
        /// stops below them.
        /// </summary>
        public float StartHealthRatio = 0.8f;
        public float StartStaminaRatio = 0.7f;

        /// <summary>Metres around the remembered altar point an altar is searched, and for how long.</summary>
        public float AltarSearchRadius = 40f;
        public double AltarSearchSeconds = 60;
        /// <summary>Within this gap of the altar point the companion counts as there.</summary>
        public float AltarWalkRadius = 10f;
        /// <summary>How close a walk to an altar or item stand stops.</summary>
        public float ApproachStop = 2f;
        /// <summary>Metres from its altar the fight may range before it counts as left.</summary>
        public float ArenaLeash = 60f;
        /// <summary>Metres within which bosses are sensed, and a boss counts as seen without sight.</summary>
        public float SenseRadius = 60f;
        public float EngageDistance = 30f;
        /// <summary>Metres around the body drops are looked for, and for how long.</summary>
        public float DropSearchRadius = 20f;
        public double LootWindowSeconds = 30;
        public double ConfirmGraceSeconds = 20;
        public double MaxFightSeconds = 900;
        /// <summary>Seconds an offering may take to be consumed, and to spawn the boss beyond the altar's delay.</summary>
        public double ConsumeWaitSeconds = 5;
        public double SpawnWaitExtraSeconds = 15;
        public double StandWalkSeconds = 30;
        public double StandPlaceSeconds = 10;
        /// <summary>Seconds an attack permit lasts unless renewed.</summary>
        public double PermitLeaseSeconds = 2;
        /// <summary>Arrows a bow needs to count as a weapon in a boss fight.</summary>
        public int MinAmmoForBow = 20;
        /// <summary>Other enemies allowed around a boss.</summary>
        public int MaxOtherThreats = 2;
        /// <summary>Bosses are summoned only by day.</summary>
        public bool DaylightOnly = false;

        /// <summary>Ratios in range, positive reaches and times.</summary>
        public bool Valid
            => InteractRange > 0f && StartHealthRatio >= 0f && StartHealthRatio <= 1f && StartStaminaRatio >= 0f
               && StartStaminaRatio <= 1f && AltarSearchRadius > 0f && AltarSearchSeconds > 0 && AltarWalkRadius > 0f
               && ApproachStop > 0f && ArenaLeash > 0f && SenseRadius > 0f && EngageDistance > 0f && DropSearchRadius > 0f
               && LootWindowSeconds > 0 && ConfirmGraceSeconds > 0 && MaxFightSeconds > 0 && ConsumeWaitSeconds > 0
               && SpawnWaitExtraSeconds >= 0 && StandWalkSeconds > 0 && StandPlaceSeconds > 0 && PermitLeaseSeconds > 0
               && MinAmmoForBow >= 0;
    }
}
