namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a boss brings to its fight: the creatures it summons or that escort it.</summary>
    public static class BossSummons
    {
        /// <summary>
        /// A creature of the boss faction that is not itself a boss is one of the boss's summons
        /// (or escorts); it is fought as part of the boss fight, not as an enemy of its own.
        /// </summary>
        public static bool IsSummon(bool isBoss, bool bossFaction) => bossFaction && !isBoss;

        /// <summary>
        /// Whether the shield answers a summon's hit: the guard is ready, the block holds (the hit
        /// within the block power, so the guard does not break), and the stamina the block drains
        /// (the drain for the share of the block power the hit uses) leaves the blocker above the
        /// shield's stamina floor. Unreadable numbers never answer.
        /// </summary>
        public static bool ShieldAnswers(bool guardReady, float hit, float blockPower, float armor, float healthMax,
            float health, float stamina, float staminaDrain)
        {
            if (!guardReady || !BossAirRead.Finite(hit) || !(hit > 0f) || !BossAirRead.Finite(blockPower) || !(blockPower > 0f)
                || !(healthMax > 0f) || !(health > 0f) || !BossAirRead.Finite(stamina) || !BossAirRead.Finite(staminaDrain)
                || staminaDrain < 0f) return false;
            if (hit > blockPower) return false;
            float cost = staminaDrain * System.Math.Min(1f, hit / blockPower);
            return stamina - cost >= BossBlockRules.StaminaFloor;
        }
    }
}
