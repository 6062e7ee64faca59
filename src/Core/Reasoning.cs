/*
 * Pure scoring helpers for choosing a combat target, with no shared state. TargetFinishRules adds
 * a bonus for an enemy that can be killed in one or two hits nearby. RoleReachRules scales a
 * target by distance for a melee fighter. CombatFocusRules scores and validates the enemy the
 * commander is concentrating on. Non-finite or negative inputs give neutral results: 0 for the
 * first two, float.MinValue for the focus score.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Extra target score for an opponent the companion can finish off: full
    /// bonus within <see cref="FullBonusDistance"/>, fading to nothing at
    /// <see cref="NoBonusDistance"/>.
    /// </summary>
    public static class TargetFinishRules
    {
        public const float OneHitBonus = 2.5f;
        public const float TwoHitBonus = 1.2f;
        public const float FullBonusDistance = 4f;
        public const float NoBonusDistance = 9f;

        public static float Bonus(float enemyHealth, float ownHit, float distance)
        {
            if (!Finite(enemyHealth) || !Finite(ownHit) || !Finite(distance)
                || enemyHealth <= 0f || ownHit <= 0f || distance < 0f)
            {
                return 0f;
            }

            // Health exactly equal to one hit still counts as one hit. For example, health 30 with
            // a hit of 20 needs two hits (30 <= 40), so the bonus is 1.2.
            float bonus = enemyHealth <= ownHit ? OneHitBonus
                : enemyHealth <= ownHit * 2f ? TwoHitBonus : 0f;
            if (bonus <= 0f || distance >= NoBonusDistance)
            {
                return 0f;
            }

            if (distance <= FullBonusDistance)
            {
                return bonus;
            }

            // A linear fade between 4 m and 9 m. Continuing the example, at 6.5 m the bonus is 1.2
            // × 2.5 / 5 = 0.6.
            return bonus * (NoBonusDistance - distance) / (NoBonusDistance - FullBonusDistance);
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }

    /// <summary>
    /// How much a target's distance matters for the companion's role: a ranged
    /// fighter reaches everything, a melee fighter fades out between
    /// <see cref="MeleeFullDistance"/> and <see cref="MeleeNoDistance"/>.
    /// </summary>
    public static class RoleReachRules
    {
        public const float MeleeFullDistance = 5f;
        public const float MeleeNoDistance = 10f;

        /// <summary>
        /// Ranged returns 1 before the distance is checked at all, so a NaN distance still counts
        /// fully for a ranged fighter.
        /// </summary>
        public static float Scale(bool ownRanged, float distance)
        {
            if (ownRanged)
            {
                return 1f;
            }

            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
            {
                return 0f;
            }

            if (distance <= MeleeFullDistance)
            {
                return 1f;
            }

            if (distance >= MeleeNoDistance)
            {
                return 0f;
            }

            // At 7.5 m the scale is (10 − 7.5) / 5 = 0.5.
            return (MeleeNoDistance - distance) / (MeleeNoDistance - MeleeFullDistance);
        }
    }

    /// <summary>
    /// Picking the enemy the commander is focused on: the one it aims at, hits,
    /// or is targeted by, within reach of both the commander and the companion.
    /// </summary>
    public static class CombatFocusRules
    {
        public const float LeaseSeconds = 45f;
        public const float MaxFromCommander = 30f;
        public const float MaxFromCompanion = 20f;
        public const float AimConeDegrees = 25f;
        public const int AttackPriority = 5;
        public const int OrderAttackMyTarget = 2;
        public const int OrderThisEnemy = 3;

        /// <summary>
        /// float.MinValue marks a candidate that is rejected outright. When the commander is
        /// aiming, aim dominates; otherwise being hit by or targeting the commander does.
        /// </summary>
        public static float Score(Candidate c, bool aimed)
        {
            if (!c.Alive || !c.Enemy || c.Tamed)
            {
                return float.MinValue;
            }

            if (!Finite(c.FromCommander) || !Finite(c.FromCompanion) || c.FromCommander < 0f || c.FromCompanion < 0f)
            {
                return float.MinValue;
            }

            if (c.FromCommander > MaxFromCommander || c.FromCompanion > MaxFromCompanion)
            {
                return float.MinValue;
            }

            bool inCone = InCone(c);
            float score = 0f;
            if (aimed)
            {
                if (inCone)
                {
                    // The cone term runs from 10 at 0° down to 6 at the 25° edge. Example: aiming
                    // at 5°, hit by the commander, 10 m away gives 9.2 + 3 − 1 = 11.2.
                    score += 10f - c.AimAngle / AimConeDegrees * 4f;
                }

                if (c.HitByCommander)
                {
                    score += 3f;
                }

                if (c.TargetsCommander)
                {
                    score += 2f;
                }
            }
            else
            {
                if (c.HitByCommander)
                {
                    score += 8f;
                }

                if (c.TargetsCommander)
                {
                    score += 5f;
                }

                if (inCone)
                {
                    score += 3f - c.AimAngle / AimConeDegrees * 2f;
                }
            }

            if (c.TargetsCompanion)
            {
                score += 0.5f;
            }

            // A penalty of 0.1 per metre from the commander, reaching at most 3 at the 30 m limit.
            return score - c.FromCommander * 0.1f;
        }

        public static bool Meaningful(Candidate c, bool aimed)
        {
            // Targeting only the companion does not make a candidate meaningful; it has to be in
            // the cone, hit by the commander, or targeting the commander.
            return InCone(c) || c.HitByCommander || c.TargetsCommander;
        }

        public static bool StillValid(bool alive, bool enemy, float now, float until, bool sameMode)
        {
            // Expiry is strict: the focus lapses at the moment now reaches until.
            return alive && enemy && sameMode && Finite(now) && Finite(until) && now < until;
        }

        private static bool InCone(Candidate c)
        {
            // The cone is inclusive at both ends (0° to 25°), and a negative angle falls outside
            // it.
            return Finite(c.AimAngle) && c.AimAngle >= 0f && c.AimAngle <= AimConeDegrees;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public struct Candidate
        {
            public float AimAngle;
            public float FromCommander;
            public float FromCompanion;
            public bool HitByCommander;
            public bool TargetsCommander;
            public bool TargetsCompanion;
            public bool Alive;
            public bool Enemy;
            public bool Tamed;
        }
    }
}
