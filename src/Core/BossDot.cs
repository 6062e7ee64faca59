namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Damage over time (poison) still to come in a boss fight, as a share of health.</summary>
    public static class BossDot
    {
        /// <summary>The damage still to come over the health pool, within 0..1; 0 without a real pool.</summary>
        public static float Fraction(float damageLeft, float maxHealth)
        {
            if (!(maxHealth > 0f) || !(damageLeft > 0f) || float.IsInfinity(maxHealth)) return 0f;
            return System.Math.Min(1f, damageLeft / maxHealth);
        }

        /// <summary>Health once the damage still to come has landed, never below 0.</summary>
        public static float Effective(float health, float dotLeft)
            => dotLeft > 0f ? System.Math.Max(0f, health - dotLeft) : health;
    }
}
