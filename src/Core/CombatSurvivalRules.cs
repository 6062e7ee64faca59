/*
 * Decides how a companion meets an incoming hit. Assess compares health with the worst expected
 * hit, scaled up for several attackers, and grades the outcome. Evaluate takes one DefenseInput,
 * works out armor-reduced body damage and what a block would absorb and cost, then picks block,
 * dodge, attack or retreat from health margins and stamina reserves. All damage reduction goes
 * through CombatThreatEstimator.ArmorReduced, with block power applied as a first layer of armor.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    public static class CombatSurvivalRules
    {
        public const float MinimumMarginFraction = 0.22f;
        public const float MaximumMarginFraction = 0.45f;
        public const float RoutineHitShare = 0.20f;
        public const float MinimumBlockShare = 0.30f;
        public const float GuardBlockShare = 0.50f;

        public static float ConcurrentFactor(int concurrentThreats)
        {
            // One threat keeps the factor at 1, and each extra threat adds 0.6: 2 gives 1.6, 3
            // gives 2.2, and 4 or more is capped at 2.5.
            return concurrentThreats > 1 ? Math.Min(2.5f, 1f + 0.6f * (concurrentThreats - 1)) : 1f;
        }

        public static SurvivalRisk Assess(float health, float maxHealth, ThreatEstimate hit,
            float retreatHealthFraction, int concurrentThreats)
        {
            // Non-finite or out-of-range input, health more than 1% above max, or an invalid
            // estimate is graded Lethal.
            if (!CombatMath.Finite(health) || !CombatMath.Finite(maxHealth) || !CombatMath.Finite(retreatHealthFraction) ||
                maxHealth <= 0f || health < 0f || health > maxHealth * 1.01f || !hit.Valid) return SurvivalRisk.Lethal;
            float projected = hit.High * ConcurrentFactor(concurrentThreats);
            // Example: max 100 and retreat fraction 0.3 give a minimum of 30. With health 60, High
            // 20 and two threats the projection is 32, which leaves 28, below 30, so the result is
            // Costly.
            float minimum = maxHealth * CombatMath.Clamp(retreatHealthFraction, MinimumMarginFraction, MaximumMarginFraction);
            if (health <= projected) return SurvivalRisk.Lethal;
            return health - projected < minimum ? SurvivalRisk.Costly : SurvivalRisk.Acceptable;
        }

        public static float BlockedResidual(float rawHit, float blockPower, float bodyArmor)
        {
            // Block power is applied as armor first, then body armor to the remainder: raw 40
            // against power 10 leaves 30, and body armor 5 then leaves 25.
            return CombatThreatEstimator.ArmorReduced(
                CombatThreatEstimator.ArmorReduced(rawHit, blockPower), bodyArmor);
        }

        /// <summary>Stamina drain scaled by the damage the block absorbs relative to block power, capped at the full drain.</summary>
        public static float BlockStamina(float rawHit, float blockPower, float blockStaminaDrain)
        {
            // Invalid input costs infinite stamina, so Evaluate's stamina check rejects the block.
            if (!CombatMath.Finite(rawHit) || !CombatMath.Finite(blockPower) ||
                !CombatMath.Finite(blockStaminaDrain) || blockPower <= 0f || rawHit <= 0f ||
                blockStaminaDrain < 0f) return float.PositiveInfinity;
            // reduced is the amount the block absorbs. Raw 10 against power 20 leaves 1.25, so
            // 8.75 is absorbed and the drain is 8.75 / 20 = 0.4375 of the full value.
            float reduced = rawHit - CombatThreatEstimator.ArmorReduced(rawHit, blockPower);
            return blockStaminaDrain * CombatMath.Clamp(reduced / blockPower, 0f, 1f);
        }

        public readonly struct DefenseInput
        {
            public readonly float RawHit;
            public readonly float BodyArmor;
            public readonly float Health;
            public readonly float MaxHealth;
            public readonly float Stamina;
            public readonly float MaxStamina;
            public readonly float RetreatHealthFraction;
            public readonly float StaminaReserveFraction;
            public readonly float BlockPower;
            public readonly float BlockStaminaDrain;
            public readonly float DodgeCost;
            public readonly bool BlockAvailable;
            public readonly bool DodgeAvailable;
            /// <summary>
            /// Stamina the next attack needs; 0 or a non-finite value keeps no extra reserve for
            /// it.
            /// </summary>
            public readonly float AttackCost;

            public DefenseInput(float rawHit, float bodyArmor, float health, float maxHealth, float stamina, float maxStamina,
                float retreatFraction, float reserveFraction, float blockPower, float blockStaminaDrain, float dodgeCost,
                bool blockAvailable, bool dodgeAvailable, float attackCost = 0f)
            {
                RawHit = rawHit; BodyArmor = bodyArmor; Health = health; MaxHealth = maxHealth;
                Stamina = stamina; MaxStamina = maxStamina; RetreatHealthFraction = retreatFraction;
                StaminaReserveFraction = reserveFraction; BlockPower = blockPower;
                BlockStaminaDrain = blockStaminaDrain; DodgeCost = dodgeCost;
                BlockAvailable = blockAvailable; DodgeAvailable = dodgeAvailable; AttackCost = attackCost;
            }
        }

        /// <summary>
        /// Returns only the choice from Evaluate, without its other details.
        /// </summary>
        public static DefenseChoice ChooseDefense(DefenseInput i)
        {
            return Evaluate(i).Choice;
        }

        public static DefenseEvaluation Evaluate(DefenseInput i)
        {
            // When a core input is invalid, scoring is skipped and the choice falls back to dodge,
            // then block, then retreat, by availability alone.
            if (!CombatMath.Finite(i.RawHit) || i.RawHit < 0f || !CombatMath.Finite(i.BodyArmor) ||
                !CombatMath.Finite(i.Health) || !CombatMath.Finite(i.MaxHealth) || i.MaxHealth <= 0f ||
                !CombatMath.Finite(i.Stamina) || !CombatMath.Finite(i.MaxStamina) || i.MaxStamina <= 0f ||
                !CombatMath.Finite(i.DodgeCost) || i.DodgeCost < 0f)
                return new DefenseEvaluation(i.DodgeAvailable ? DefenseChoice.Dodge : i.BlockAvailable ?
                    DefenseChoice.Block : DefenseChoice.Retreat, false, i.DodgeAvailable, 0f, 0f, true);
            float marginFraction = CombatMath.Clamp(i.RetreatHealthFraction, MinimumMarginFraction, MaximumMarginFraction);
            // Example: max stamina 100 with reserve 0.2 keeps 20, while max stamina 30 gives 6,
            // which the floor raises to 8.
            float reserveFraction = CombatMath.Clamp(i.StaminaReserveFraction, 0.15f, 0.50f);
            float minimumHealth = i.MaxHealth * marginFraction;
            float hardStaminaReserve = Math.Max(8f, i.MaxStamina * reserveFraction);

            float bodyDamage = CombatThreatEstimator.ArmorReduced(i.RawHit, i.BodyArmor);
            float worstBodyHit = bodyDamage * CombatThreatEstimator.HighFactor;
            // The body can take the hit when health after 1.3 times the armor-reduced damage stays
            // above the margin.
            bool bodyCanStandFast = i.Health - worstBodyHit > minimumHealth;
            bool blockUsable = false;
            bool guardSyncPerfect = false;
            float blocked = bodyDamage;
            float blockCost = float.PositiveInfinity;
            if (i.BlockAvailable && CombatMath.Finite(i.BlockPower) && i.BlockPower > 0f)
            {
                blocked = BlockedResidual(i.RawHit, i.BlockPower, i.BodyArmor);
                blockCost = BlockStamina(i.RawHit, i.BlockPower, i.BlockStaminaDrain);
                blockUsable = CombatMath.Finite(blockCost) && i.Stamina - blockCost >= 0f;
                // Here the block must remove at least 30% of body damage. blockStrong below needs
                // 50% and must leave the hard reserve plus the next attack's cost.
                guardSyncPerfect = bodyDamage > 0f && bodyDamage - blocked >= bodyDamage * MinimumBlockShare;
            }
            bool blockStrong = blockUsable && bodyDamage > 0f && bodyDamage - blocked >= bodyDamage * GuardBlockShare &&
                i.Stamina - blockCost >= hardStaminaReserve +
                    (CombatMath.Finite(i.AttackCost) && i.AttackCost > 0f ? i.AttackCost : 0f);

            // Small hits the body absorbs safely: block only when it is strong and cheap, otherwise keep attacking.
            if (bodyDamage <= i.MaxHealth * 0.05f && bodyCanStandFast)
                return new DefenseEvaluation(blockStrong ? DefenseChoice.Block : DefenseChoice.Attack,
                    blockStrong, false, blockStrong ? blockCost : 0f, 0f, false);

            // Routine means the worst body hit is at most 20% of current health.
            bool routineDamage = bodyCanStandFast && worstBodyHit <= i.Health * RoutineHitShare;
            bool preferBlock = blockUsable && guardSyncPerfect && i.Health - blocked * CombatThreatEstimator.HighFactor > minimumHealth &&
                i.Stamina - blockCost >= hardStaminaReserve;
            // For routine hits a dodge must leave the full reserve plus attack cost. Otherwise it
            // may spend down to the smaller of the reserve and half the current stamina: stamina
            // 30 and reserve 20 require 15 left.
            float requiredDodgeStamina = routineDamage
                ? hardStaminaReserve + (CombatMath.Finite(i.AttackCost) && i.AttackCost > 0f ? i.AttackCost : 0f)
                : Math.Min(hardStaminaReserve, i.Stamina * 0.5f);
            bool dodgeAffordable = i.DodgeAvailable && i.Stamina - i.DodgeCost >= requiredDodgeStamina;
            // Priority: a preferred block wins when no dodge is affordable or when it costs no
            // more stamina than the dodge. Next comes an affordable dodge, then any usable block
            // that removes at least 30%, then attack on routine damage, and otherwise retreat.
            DefenseChoice choice = preferBlock && (!dodgeAffordable || blockCost <= i.DodgeCost)
                ? DefenseChoice.Block
                : dodgeAffordable ? DefenseChoice.Dodge : blockUsable && guardSyncPerfect && blocked < bodyDamage
                    ? DefenseChoice.Block : routineDamage ? DefenseChoice.Attack : DefenseChoice.Retreat;
            return new DefenseEvaluation(choice, preferBlock, dodgeAffordable, blockCost, i.DodgeCost, !bodyCanStandFast);
        }
    }
}
