namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A boss as read from its prefab by <see cref="BossProfileBuilder"/>: health, level and defeat
    /// key, and from its attack rows the strongest hit, melee reach, the widest attack range, the
    /// shortest attack interval, and for ranged attacks the strongest volley and the blind zone
    /// inside its minimum range. Hits scale with the boss's level as creature damage does in the
    /// game: half again per star.
    /// </summary>
    public sealed class BossProfile
    {
        public string Id = "";
        public float MaxHealth;
        public int Level = 1;
        public string DefeatKey = "";
        public int AttackCount;
        public float MaxHit;
        public float MeleeReach;
        public float MaxAttackRange;
        public float MinAttackInterval;
        public bool HasRanged;
        public float RangedMinRange;
        public float VolleyHit;
        public int VolleyShots;
        public float VolleyInterval;

        /// <summary>The prefab was read: it has a name and a real health pool.</summary>
        public bool Known => Id.Length > 0 && MaxHealth > 0f;

        /// <summary>At least one attack row was whole enough to count.</summary>
        public bool HasReadableAttack => AttackCount > 0 && MaxHit > 0f;

        public float LevelFactor => 1f + (System.Math.Max(1, Level) - 1) * 0.5f;

        public float HitAtLevel => MaxHit * LevelFactor;

        public float VolleyHitAtLevel => VolleyHit * LevelFactor;
    }
}
