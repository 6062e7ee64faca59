using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Inputs of the fight-or-avoid decision: the rule core only reads the numbers.
    public sealed class DangerFacts
    {
        public float OwnHealth;
        public float OwnMaxHealth;
        public float OwnHitInterval = 1.2f;
        public float OwnDamagePerHit;
        public float EnemyHealth;
        public float EnemyHitLikely;
        public float EnemyHitInterval = 2f;
        public float EnemySpeed;
        public float OwnSpeed;
        public int Opponents = 1;
        public bool Boss;
        public bool Provoked;
        public bool HasRanged;
        public bool Known = true;
    }

    public static class FightAvoidRules
    {
        public const float AvoidRatio = 1.5f;
        public const float FleeRatio = 0.5f;
        public const float SpeedMargin = 1.1f;

        // Visible opponents capped by the count that may actually hurt the companion, never below one.
        public static int CountedOpponents(int inView, int canHarm)
        {
            // For example, 3 in view that none can harm still count as 1, so Ratio never works
            // with zero attackers.
            return Math.Max(1, Math.Min(Math.Max(0, inView), Math.Max(0, canHarm)));
        }

        // Own DPS * own health / (enemy DPS * enemy health): the time the companion survives over the
        // time it needs to win. NaN when the data are missing.
        public static float Ratio(DangerFacts d)
        {
            // The !(> 0) form also rejects NaN. Missing data give NaN, which Decide treats as
            // Fight.
            if (d == null || !(d.OwnDamagePerHit > 0f) || !(d.EnemyHealth > 0f) || !(d.EnemyHitLikely > 0f) || !(d.OwnHealth > 0f))
                return float.NaN;
            // Hit intervals are floored at 0.2 s, and the win time at 0.1 s, so tiny values cannot
            // blow up the ratio.
            float ownDps = d.OwnDamagePerHit / Math.Max(0.2f, d.OwnHitInterval);
            float enemyDps = Math.Max(1, d.Opponents) * d.EnemyHitLikely / Math.Max(0.2f, d.EnemyHitInterval);
            float hitsToKillEnemy = d.EnemyHealth / ownDps;
            // For example, 30 damage per 1.2 s gives 25 DPS against 200 health, so the win takes 8
            // s. Two opponents at 20 per 2 s deal 20 DPS against 100 health, so survival is 5 s.
            // The ratio is 0.625.
            return d.OwnHealth / enemyDps / Math.Max(0.1f, hitsToKillEnemy);
        }

        /// <summary>
        /// The checks run in order: unknown, then provoked, then boss, then ratio. A provoked boss
        /// fight follows the provoked rules.
        /// </summary>
        public static FightVerdict Decide(DangerFacts d)
        {
            if (d == null || !d.Known) return FightVerdict.Fight;
            float ratio = Ratio(d);
            if (d.Provoked)
            {
                if (float.IsNaN(ratio)) return FightVerdict.Fight;
                // Running is possible only at least 10% faster than the enemy. An unknown own
                // speed of 0 never runs.
                bool runAway = d.OwnSpeed > 0f && d.OwnSpeed >= d.EnemySpeed * SpeedMargin;
                // Provoked, the companion flees only when losing badly, faster than the enemy and
                // without a ranged weapon. Otherwise it fights back.
                return ratio < FleeRatio && runAway && !d.HasRanged ? FightVerdict.Flee : FightVerdict.Fight;
            }
            if (d.Boss) return FightVerdict.Avoid;
            if (float.IsNaN(ratio)) return FightVerdict.Fight;
            // Ratios between FleeRatio and AvoidRatio still avoid an unprovoked fight.
            return ratio >= AvoidRatio ? FightVerdict.Fight : FightVerdict.Avoid;
        }
    }
}
