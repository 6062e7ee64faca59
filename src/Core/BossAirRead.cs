namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Reading a flying boss's numbers.</summary>
    public static class BossAirRead
    {
        /// <summary>Neither NaN nor infinite.</summary>
        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>Reach beyond which an attack that fires nothing counts as a breath.</summary>
        public const float BreathReach = 8f;

        /// <summary>
        /// What a flying boss's attack is: none while he is not attacking; a volley when it fires
        /// projectiles; a breath when it reaches beyond BreathReach without firing; a melee hit when
        /// it deals damage up close; a taunt when it deals none. BreathReach was chosen here.
        /// </summary>
        public static BossAirAttack Classify(bool attacking, bool projectile, float range, float damage)
        {
            if (!attacking) return BossAirAttack.None;
            if (projectile) return BossAirAttack.Volley;
            if (!Finite(damage) || damage <= 0f) return BossAirAttack.Taunt;
            return Finite(range) && range > BreathReach ? BossAirAttack.Breath : BossAirAttack.Melee;
        }
    }
}
