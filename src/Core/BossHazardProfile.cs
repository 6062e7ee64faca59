using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a boss and the creatures that come with him can do, built by BossHazardBuilder: his
    /// damage factors (blunt, slash, pierce, fire, frost, lightning, poison, spirit), his attacks,
    /// his poison cloud (the projectile, radius, seconds, and whether the radius was read live),
    /// his heavy melee and its reach, his summons and their range, and his escorts.
    /// </summary>
    public sealed class BossHazardProfile
    {
        public string Prefab = "";
        public bool CanSwim;
        public float[] Factors = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
        public BossHazardAttack[] Attacks = Array.Empty<BossHazardAttack>();
        public BossEscortKind[] Escorts = Array.Empty<BossEscortKind>();

        public bool HasCloud;
        public string CloudItem = "";
        public string CloudAnimation = "";
        public string CloudProjectile = "";
        public float CloudRadius;
        public float CloudSeconds;
        public bool CloudRadiusLive;

        public bool HasHeavyMelee;
        public float HeavyReach;

        public bool HasSummon;
        public float SummonRange;

        /// <summary>The escort of that prefab (case ignored), or null.</summary>
        public BossEscortKind Escort(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (BossEscortKind escort in Escorts)
            {
                if (escort != null && string.Equals(escort.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) return escort;
            }
            return null;
        }

        /// <summary>The boss's attack is his cloud: by item, or by animation when no item is told.</summary>
        public bool IsCloudAttack(string item, string animation)
        {
            if (!HasCloud) return false;
            if (!string.IsNullOrEmpty(item)) return string.Equals(item, CloudItem, StringComparison.OrdinalIgnoreCase);
            return !string.IsNullOrEmpty(animation) && string.Equals(animation, CloudAnimation, StringComparison.OrdinalIgnoreCase);
        }
    }
}
