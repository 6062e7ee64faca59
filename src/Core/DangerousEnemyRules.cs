using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class DangerousEnemyRules
    {
        /// <summary>
        /// Example: with 200 max health, a blocked residual of up to 12 counts as small.
        /// </summary>
        public const float BlockResidualShare = 0.06f;
        public const float LongWindupSlack = 0.05f;

        public static bool MayApply(EnemyTacticPlan plan)
        {
            // Incomplete data never gets a special defence, whatever the hit class.
            if (plan == null || !plan.DataComplete) return false;
            return plan.HitClass == EnemyHitClass.Trade ||
                   plan.HitClass == EnemyHitClass.Heavy ||
                   plan.HitClass == EnemyHitClass.OneShot;
        }

        // Full for an area attack or any never-trade melee, StepOnly for a projectile
        public static ImpactDefence Mode(EnemyTacticPlan plan, BossAttackShape shape)
        {
            if (!MayApply(plan) || shape == BossAttackShape.None) return ImpactDefence.None;

            // Never-trade melee gets Full for every shape except None.
            if (plan.NeverTradeMelee) return ImpactDefence.Full;

            // The Area shape alone is not enough. The plan must also mark the attack as an area
            // attack, or the result falls through to None.
            if (shape == BossAttackShape.Area && plan.AreaAttack)
            {
                return ImpactDefence.Full;
            }

            if (shape == BossAttackShape.Projectile)
            {
                return ImpactDefence.StepOnly;
            }

            return ImpactDefence.None;
        }

        public static bool SmallResidual(float blockedResidual, float maxHealth)
        {
            return Finite(blockedResidual) && Finite(maxHealth) && maxHealth > 0f &&
                   blockedResidual >= 0f && blockedResidual <= maxHealth * BlockResidualShare;
        }

        /// <summary>
        /// Full -> Block: block chosen, the residual small and the blocked stream affordable
        /// (via BossBlockRules).  Full -> Dodge: threatened, roll usable and affordable.
        /// Otherwise Full -> Step.  StepOnly/None return the formula's answer unchanged.
        /// </summary>
        public static DefenseChoice Override(DefenseChoice formula, ImpactDefence mode, bool threatened, bool rollUsable, float stamina, float rollCost, float blockedResidual, float maxHealth, int hits = 1, float health = float.NaN)
        {
            if (mode != ImpactDefence.Full || !threatened) return formula;

            // Block survives only when the formula already chose it. Otherwise the choice becomes
            // Dodge or Step.
            if (formula == DefenseChoice.Block && SmallResidual(blockedResidual, maxHealth) && BossBlockRules.StreamAffordable(blockedResidual, hits, health))
            {
                return DefenseChoice.Block;
            }

            // Stamina must strictly exceed the roll cost. Equal stamina falls back to Step.
            if (rollUsable && Finite(stamina) && Finite(rollCost) && stamina > rollCost)
            {
                return DefenseChoice.Dodge;
            }

            return DefenseChoice.Step;
        }

        public static bool LeaveAllowed(ImpactDefence mode, BossImpactKind kind, bool launched, bool notRefused)
        {
            // Outside Boss mode, leaving against a projectile waits until it has been launched.
            return notRefused && (mode == ImpactDefence.Boss || kind != BossImpactKind.Projectile || launched);
        }

        public static BossDefensePlan KeepStepOnly(in BossDefensePlan plan)
        {
            if (plan.Action == BossDefenseAction.Leave && plan.CoversImpact) return plan;
            // The new plan keeps only LeaveSeconds and the reason. Action and every other field
            // return to their defaults.
            return new BossDefensePlan { LeaveSeconds = plan.LeaveSeconds, Why = "step only: no step out in time (" + plan.Why + ")" };
        }

        // Only a melee, answerable, non-never-trade reading may answer timed-from-start
        public static bool TimedMeleeCandidate(EnemyTacticPlan plan, BossAttackShape shape)
        {
            return shape == BossAttackShape.Melee && MayApply(plan) && !plan.NeverTradeMelee;
        }

        /// <summary>
        /// Time from start an immediate roll covers: request latency plus the invulnerable
        /// window minus the stepping allowance.  A non-positive window counts as zero.
        /// </summary>
        public static float ImmediateRollCovers(float rollLatency, float invulnerable)
        {
            // An invalid or negative latency falls back to 0.1 s.
            float latency = Finite(rollLatency) && rollLatency >= 0f ? rollLatency : 0.1f;
            float window = Finite(invulnerable) && invulnerable > 0f ? invulnerable : 0f;
            // Example: 0.1 + 0.3 - 0.08 = 0.32 s. With no window and zero latency the result is
            // -0.08.
            return latency + window - 0.08f;
        }

        /// <summary>
        /// Only a melee with a real answerable start, a usable answer window (>0.16 s) and a
        /// start beyond the immediate roll's cover plus slack is a timed-from-start answer;
        /// everything inside that grace is a prompt roll.
        /// </summary>
        public static bool LongWindup(in BossImpact impact, float rollLatency, float invulnerable)
        {
            if (!impact.Valid || impact.Passed || !impact.Damaging || !impact.Dodgeable || impact.Kind != BossImpactKind.Melee) return false;
            if (!Finite(invulnerable) || invulnerable <= 0.16f) return false;
            // Example: with 0.1 s latency and 0.3 s invulnerability, the start must exceed 0.32 +
            // 0.05 = 0.37 s.
            return impact.Start > ImmediateRollCovers(rollLatency, invulnerable) + LongWindupSlack;
        }

        /// <summary>
        /// The timed answer for trade/heavy: a valid melee read with a future start strictly
        /// beyond the immediate-answer grace, or the wrap-up fallback - an invalid impact
        /// judged by its windup age alone (true only for a not-passed swing younger than
        /// 0.2 s).  An age that is not finite always answers immediately.
        /// </summary>
        public static bool TimedMeleeAnswer(in BossImpact impact, float rollLatency, float invulnerable, float windupAge)
        {
            if (impact.Valid) return LongWindup(in impact, rollLatency, invulnerable);
            return impact.Source == BossImpactSource.Wrapup && !impact.Passed && Finite(windupAge) &&
                   windupAge >= 0f && windupAge < 0.2f;
        }

        // Ordinary Full melee: the roll only when usable and the stamina buys it twice over
        public static bool RollBeatsLeave(bool ordinary, ImpactDefence mode, BossImpactKind kind, bool rollUsable, float stamina, float rollCost)
        {
            // Example: a roll cost of 25 needs at least 50 stamina. At 49 the leave wins.
            return ordinary && mode == ImpactDefence.Full && kind == BossImpactKind.Melee && rollUsable &&
                   Finite(stamina) && Finite(rollCost) && rollCost > 0f && stamina >= 2f * rollCost;
        }

        // Ordinary Full melee only, when the roll's end covers the same swing
        public static bool RollAside(bool ordinary, ImpactDefence mode, BossImpactKind kind, bool coversAll)
        {
            return ordinary && mode == ImpactDefence.Full && kind == BossImpactKind.Melee && coversAll;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
