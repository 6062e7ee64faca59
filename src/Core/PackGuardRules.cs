namespace Altarex.Valheim.LivingCompanion.Core
{
    // A free pack fighter may raise its shield for a companion when at least two melee
    // fighters are on that companion, the attacker winds up within guard distance, the
    // shield is in hand, the fighter is not busy swinging or rolling, and the block leaves
    // stamina for the reserve and one attack. Defaults to not answering.
    public static class PackGuardRules
    {
        public const float PackMeters = 4f;
        public const float GuardMeters = 3.5f;        // reach-grade defence radius
        public const int PackSize = 2;                // melee fighters on the companion

        public static bool Wanted(int meleeOnCompanion, bool attackerWindingUp, float attackerDistance, bool shieldInHand, bool ownSwingOrRoll, float stamina, float blockCost, float reserve, float attackCost)
        {
            if (meleeOnCompanion < PackSize || !attackerWindingUp || !shieldInHand || ownSwingOrRoll)
            {
                return false;
            }
            // A negative or NaN distance refuses. Exactly 3.5 m still guards.
            if (!(attackerDistance >= 0f) || attackerDistance > GuardMeters)     // NaN distance refuses
            {
                return false;
            }
            if (!(stamina >= 0f) || float.IsInfinity(stamina) || !(blockCost >= 0f) || float.IsInfinity(blockCost))     // NaN stamina refuses
            {
                return false;
            }
            // A non-positive or non-finite reserve or attack cost counts as 0.
            float attack = (reserve > 0f && !float.IsInfinity(reserve) ? reserve : 0f) + (attackCost > 0f && !float.IsInfinity(attackCost) ? attackCost : 0f);
            // For example, stamina 50, block 10, reserve 20 and attack 15 gives 40 ≥ 35, so it
            // guards.
            return stamina - blockCost >= attack;
        }

        // is a hold that has now run sinceWindup seconds still the same window's guard?
        public static bool HoldAllowed(float sinceWindup)
        {
            // 0 to 1.25 s inclusive. A negative or infinite time refuses.
            return sinceWindup >= 0f && !float.IsInfinity(sinceWindup) && sinceWindup <= 1.25f;
        }
    }
}
