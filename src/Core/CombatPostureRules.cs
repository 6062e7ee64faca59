using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Extracted from CombatAI's update loop so that both unit tests and
/// production paths evaluate the identical posture hierarchy. Side effects and
/// target access remain in CombatAI/CombatAIPatch; this decides only what the
/// companion may do next.</summary>
public static class CombatPostureRules {
    /// <summary>Margin the companion's own swing must leave before the enemy's
    /// strike: a 1.6s spear does not fit in a measured 1.5s window.</summary>
    public const float SwingSafetyMargin = 0.15f;
    /// <summary>Once the companion has waited this long to counter, it engages
    /// instead while retaining retreat and threat checks.</summary>
    public const float CounterPatienceSeconds = 4f;
    /// <summary>Share of the bot's current health at which one enemy hit is too
    /// heavy to trade for.</summary>
    public const float OneShotThreatShare = 0.4f;

    /// <summary>
    /// Worked example with a 1.6s swing: a 1.5s window fails (1.5 &lt; 1.75), and a 2.0s window
    /// fits. A negative or non-finite ETA, or a non-positive swing, never fits.
    /// </summary>
    public static bool SwingFits(float strikeEta, float ownSwingSeconds) =>
        CombatMath.Finite(strikeEta) && CombatMath.Finite(ownSwingSeconds)
        && strikeEta >= 0f && ownSwingSeconds > 0f
        && strikeEta >= ownSwingSeconds + SwingSafetyMargin;

    /// <summary>A reactive stance with a complete plan stands off until the
    /// opponent commits, unless the worst hit is known to be light.</summary>
    public static bool WaitsForOpening(bool reactiveStance, bool opponentAttacked,
                                       bool planComplete, bool neverTradeMelee,
                                       bool dodgePunish, float worstHit = float.NaN,
                                       float health = float.NaN) =>
        reactiveStance && !opponentAttacked && planComplete && neverTradeMelee && dodgePunish
        && (!CombatMath.Finite(worstHit) || !CombatMath.Finite(health) || health <= 0f
            || worstHit >= health * OneShotThreatShare);

    /// <summary>
    /// With 100 health the line is 40, so a likely hit of 39 fights at once and a hit of 40 does
    /// not. The estimate must be valid, and either observed or at least 0.5 confident.
    /// </summary>
    public static bool FightsAtOnce(ThreatEstimate hit, float health, bool ordinaryOpponent,
                                    bool waitForOpening,
                                    float aggregateHigh = 0f, int aggregateContributors = 0)
        => ordinaryOpponent && !waitForOpening && hit.Valid && (hit.Observed || hit.Confidence >= 0.5f)
           && CombatMath.Finite(health) && health > 0f && hit.Likely < health * OneShotThreatShare
           // A second contributor only allows it while their summed hit stays light.
           && (aggregateContributors <= 1
               || (CombatMath.Finite(aggregateHigh) && aggregateHigh < health * OneShotThreatShare));

    /// <summary>
    /// The checks run in a fixed order and the first match decides. Environment outranks health,
    /// health outranks stamina, and so on. The risk is computed first so every decision reports it.
    /// </summary>
    public static CombatPostureDecision Decide(CombatPostureInput input) {
        float health = input.Health, max = input.MaxHealth, stamina = input.Stamina, maxStamina = input.MaxStamina, retreat = input.RetreatHealthFraction, reserve = input.StaminaReserveFraction;
        int enemies = input.ObservedEnemies;
        if (!CombatMath.Finite(health) || !CombatMath.Finite(max) || !CombatMath.Finite(stamina) || !CombatMath.Finite(maxStamina)
            || !CombatMath.Finite(retreat) || !CombatMath.Finite(reserve) || max <= 0 || maxStamina <= 0 || enemies < 0) {
            return new CombatPostureDecision(CombatPosture.Retreat, RetreatCause.Invalid, SurvivalRisk.Lethal, false);
        }
        // Zero observed enemies still counts as one source for the single-hit assessment.
        int sourceCount = Math.Max(1, enemies);
        bool aggregated = input.AggregateContributors > 1;
        // When several contributors are aggregated, their sum is judged separately below, so the
        // single hit is assessed as one source.
        SurvivalRisk risk = CombatSurvivalRules.Assess(health, max, input.Hit, retreat, aggregated ? 1 : sourceCount);
        bool onlyAggregateLethal = false;
        if (aggregated) {
            SurvivalRisk aggregate = MultiThreatRules.AssessAggregate(health, max,
                StationaryHitterRules.JudgedAggregate(input.AggregateHigh, input.AggregateStationaryHigh, health, max), retreat);
            // Marks the case where only the summed hit is lethal, so the retreat cause reads
            // Aggregate rather than SurvivalLethal.
            onlyAggregateLethal = aggregate == SurvivalRisk.Lethal && risk != SurvivalRisk.Lethal;
            // The aggregate can only raise the risk, never lower it.
            if (aggregate > risk) {
                risk = aggregate;
            }
        }
        // An explicit weapon-family answer replaces the timing comparison.
        bool swingFits = input.PunishSwings >= 0
            ? input.PunishSwings >= 1
            : SwingFits(input.StrikeEta, input.OwnSwingSeconds);

        if (input.UnsafeEnvironment) {
            return new(CombatPosture.Retreat, RetreatCause.Environment, risk, swingFits);
        }

        // The retreat fraction is clamped to [0.25, 0.6]. A setting of 0.1 still retreats at 25%
        // health, and 0.8 retreats only at 60%.
        if (health / max <= Math.Max(0.25f, Math.Min(0.6f, retreat))) {
            return new(CombatPosture.Retreat, RetreatCause.Health, risk, swingFits);
        }

        // The reserve fraction is clamped to [0.15, 0.5]. With 100 max stamina and a reserve of
        // 0.1 the floor is 15. With 40 max stamina that gives 6, so the flat 8 applies instead.
        float reserveFloor = maxStamina * Math.Max(0.15f, Math.Min(0.5f, reserve));
        if (stamina <= Math.Max(8f, reserveFloor)) {
            return new(CombatPosture.Retreat, RetreatCause.Stamina, risk, swingFits);
        }

        // Four or more enemies force a retreat even at low risk. Health and stamina causes are
        // reported first.
        if (enemies >= 4) {
            return new(CombatPosture.Retreat, RetreatCause.Crowd, risk, swingFits);
        }
        if (risk == SurvivalRisk.Lethal) {
            return new(CombatPosture.Retreat, onlyAggregateLethal ? RetreatCause.Aggregate : RetreatCause.LethalHit, risk, swingFits);
        }

        // Outside the attack zone, a ranged threat still drives a retreat, while a melee one only
        // holds ground.
        if (!input.InAttackZone) {
            return input.ThreatRanged
                ? new CombatPostureDecision(CombatPosture.Retreat, RetreatCause.RangedBeyondZone, risk, swingFits)
                : new CombatPostureDecision(CombatPosture.HoldGround, RetreatCause.None, risk, swingFits);
        }

        // The counter is chosen only while the companion's own swing does not fit
        // the enemy's window and its patience has not run out.
        bool counterDue = (!input.OpponentHasAttacked || risk != SurvivalRisk.Costly) && CombatMath.Finite(input.CounterWaited) && input.CounterWaited >= CounterPatienceSeconds;
        // Every condition must hold for a counter. A non-finite CounterWaited leaves counterDue
        // false, so patience never runs out. When the opponent has attacked and risk is Costly,
        // counterDue is also always false.
        if (!input.StationaryFree
            && !FightsAtOnce(input.Hit, input.Health, input.OrdinaryOpponent && input.PunishSwings < 0, input.WaitForOpening, input.AggregateHigh, input.AggregateContributors)
            && (risk == SurvivalRisk.Costly || input.OpponentHasAttacked || input.WaitForOpening)
            && input.ThreatTargetsNpc
            && !input.OwnWeaponRanged
            && !swingFits
            && !counterDue) {
            return new CombatPostureDecision(CombatPosture.Counter, RetreatCause.None, risk, swingFits);
        }

        // Engage is what remains once no retreat, hold or counter applies.
        return new CombatPostureDecision(CombatPosture.Engage, RetreatCause.None, risk, swingFits);
    }
}

public readonly struct CombatPostureDecision {
    public CombatPosture Posture { get; }
    public RetreatCause Cause { get; }
    public SurvivalRisk Risk { get; }
    public bool SwingFits { get; }
    public CombatPostureDecision(CombatPosture posture, RetreatCause cause, SurvivalRisk risk, bool swingFits) {
        Posture = posture; Cause = cause; Risk = risk; SwingFits = swingFits;
    }
}
