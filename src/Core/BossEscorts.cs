namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Which creatures near a boss are his escorts, fought as part of his fight.</summary>
    public static class BossEscorts
    {
        /// <summary>Metres from the boss within which an escort counts as his; chosen here.</summary>
        public const float Radius = 30f;

        /// <summary>
        /// A creature is an escort of the boss when it is not a boss itself, its prefab is one of
        /// his hazard profile's escorts, and it stands within Radius of him (or his summon range,
        /// when wider).
        /// </summary>
        public static bool IsEscort(BossHazardProfile profile, string prefab, float distanceToBoss, bool isBoss)
        {
            if (profile == null || isBoss || profile.Escort(prefab) == null) return false;
            if (float.IsNaN(distanceToBoss) || distanceToBoss < 0f) return false;
            return distanceToBoss <= System.Math.Max(Radius, profile.SummonRange);
        }
    }
}
