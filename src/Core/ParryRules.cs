namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Globalization;

/// <summary>
/// Hit timing the companion measures directly: the mob swings, and the
/// companion times the moment the damage lands.
/// </summary>
public readonly struct HitTiming
{
    public HitTiming(bool known, bool precise, bool passed, float eta, float spread, int samples)
    {
        Known = known;
        Precise = precise;
        Passed = passed;
        Eta = eta;
        Spread = spread;
        Samples = samples;
    }

    public bool Known { get; }
    public bool Precise { get; }
    public bool Passed { get; }
    /// <summary>Estimated seconds until the measured hit moment.</summary>
    public float Eta { get; }
    /// <summary>Timestamp spread among the measured raw hit jumps, seconds.</summary>
    public float Spread { get; }
    public int Samples { get; }
}

/// <summary>
/// Action and RaiseDelay are for the caller to carry out. Reason is text for display or logs.
/// </summary>
public readonly struct ParryPlan
{
    public ParryPlan(ParryAction action, float raiseDelay, float lead, string reason)
    {
        Action = action;
        RaiseDelay = raiseDelay;
        Lead = lead;
        Reason = reason;
    }

    public ParryAction Action { get; }
    /// <summary>Delay before raising on the measured timeline (RaiseNow 0).</summary>
    public float RaiseDelay { get; }
    public float Lead { get; }
    public string Reason { get; }
}

/// <summary>
/// Timed-block decisions: raise a few hundredths of a second before the
/// measured hit moment, inside the native timed-block window, and keep the
/// shield up a moment after the hit. Every decision is a pure function.
/// </summary>
public static class ParryRules
{
    /// <summary>Native timed-block window after raising.</summary>
    public const float NativeWindow = 0.25f;
    /// <summary>Largest timing spread the window can still be hit inside.</summary>
    public const float MaximumSpread = 0.09f;
    /// <summary>Margin kept from both edges of the window.</summary>
    public const float EdgeSafety = 0.03f;
    /// <summary>
    /// Worked lead: spread 0.02 gives low = max(0.06, 0.05) = 0.06 and high = 0.25 − 0.02 − 0.03 =
    /// 0.20, so the preferred 0.125 stands. Spread 0.09 gives 0.12..0.13, still 0.125.
    /// </summary>
    public const float MinimumLead = 0.06f;
    public const float PreferredLead = 0.125f;
    public const float HoldAfterHit = 0.20f;
    public const float MaximumHold = 0.6f;

    /// <summary>
    /// Raise lead for a measured spread: early enough for jitter in the
    /// measurement, but not earlier than the window stays open.
    /// False = the spread is too wide for any safe lead.
    /// </summary>
    public static bool TryLead(float spread, out float lead)
    {
        lead = 0f;
        if (!CombatMath.Finite(spread) || spread < 0f || spread > MaximumSpread)
            return false;
        // The raise must come at least the measured spread plus margin before the hit, so an early
        // hit still lands inside the window.
        var low = Math.Max(MinimumLead, spread + EdgeSafety);
        // The raise must also come late enough that the window is still open after a late hit.
        var high = NativeWindow - spread - EdgeSafety;
        if (low > high)
            return false;
        lead = CombatMath.Clamp(PreferredLead, low, high);
        return true;
    }

    /// <summary>The blocker actually boosts timed blocks beyond raw armor.</summary>
    public static bool CanTimedBlock(float timedBlockBonus, float blockPower)
    {
        // A bonus of exactly 1 would make a timed block no better than a plain block, so it does
        // not count.
        return CombatMath.Finite(timedBlockBonus) && CombatMath.Finite(blockPower) &&
            timedBlockBonus > 1f && blockPower > 0f;
    }

    /// <summary>
    /// Residual damage of a parried hit: the block power is multiplied by the
    /// timed-block bonus.
    /// </summary>
    public static float ParriedResidual(float rawHit, float blockPower, float timedBlockBonus, float bodyArmor)
    {
        // Example: block power 40 with bonus 2.5 blocks as if the power were 100.
        return CombatSurvivalRules.BlockedResidual(rawHit, blockPower * timedBlockBonus, bodyArmor);
    }

    /// <summary>
    /// Refusals are checked in order and the first one's reason is returned. Every refusal carries
    /// ParryAction.None with zero delay and lead.
    /// </summary>
    public static ParryPlan Plan(
        float timedBlockBonus,
        float blockPower,
        float rawHit,
        float bodyArmor,
        float health,
        float maxHealth,
        float retreatHealthFraction,
        HitTiming timing)
    {
        if (!CanTimedBlock(timedBlockBonus, blockPower))
            return new ParryPlan(ParryAction.None, 0f, 0f, "blocker has no timed-block bonus");
        // Unknown and imprecise are the same refusal: no safe raise is
        // derivable, so the guard's own hold logic has to answer instead.
        if (!timing.Known)
            return new ParryPlan(ParryAction.None, 0f, 0f, "hit time of this attack is not known yet");
        // A single sample gives no spread to size the lead from.
        if (!timing.Precise || timing.Samples < 2)
            return new ParryPlan(ParryAction.None, 0f, 0f,
                "hit time not precise enough (samples " + timing.Samples.ToString() + ", spread " +
                timing.Spread.ToString("0.00", CultureInfo.InvariantCulture) + ")");
        // Under 0.04 s left, no raise can land inside the window with its lead.
        if (timing.Passed || !CombatMath.Finite(timing.Eta) || timing.Eta < 0.04f)
            return new ParryPlan(ParryAction.None, 0f, 0f, "too late to raise inside the window");
        if (!TryLead(timing.Spread, out var lead))
            return new ParryPlan(ParryAction.None, 0f, 0f, "timing spread leaves no safe window");
        if (!CombatMath.Finite(rawHit) || rawHit < 0f || !CombatMath.Finite(health) ||
            !CombatMath.Finite(maxHealth) || maxHealth <= 0f || !CombatMath.Finite(bodyArmor))
            return new ParryPlan(ParryAction.None, 0f, 0f, "invalid state");
        // A fumbled parry has to leave enough HP above the retreat line for
        // the armor-reduced hit, with margin.
        var retreat = maxHealth * CombatMath.Clamp(retreatHealthFraction, 0.22f, 0.45f);
        // Example: max 100 and fraction 0.3 put the retreat line at 30. An armor-reduced hit of 20
        // gives demand 26. At 50 HP, 50 − 26 = 24 < 30, so the plan refuses.
        var demand = CombatThreatEstimator.ArmorReduced(rawHit, bodyArmor) * 1.3f;
        if (health - demand < retreat)
            return new ParryPlan(ParryAction.None, 0f, 0f, "a missed window would cost too much HP");
        // Example: eta 0.5 and lead 0.125 give a wait of 0.375 s. A delay of 0.01 s or less raises
        // at once.
        var delay = timing.Eta - lead;
        if (delay > 0.01f)
            return new ParryPlan(ParryAction.Wait, delay, lead,
                "raise " + delay.ToString("0.00", CultureInfo.InvariantCulture) + " s before the hit minus lead");
        return new ParryPlan(ParryAction.RaiseNow, 0f, lead, "inside the lead already");
    }
}

/// <summary>
/// Remembers the last dodge request per target, so one attack is not
/// answered twice. Pure bookkeeping.
/// </summary>
public sealed class DodgeRequestLedger
{
    /// <summary>
    /// How long a request stays deduplicated per target when the attack
    /// itself cannot be compared.
    /// </summary>
    public const float UnreadableAttackSeconds = 1.5f;

    /// <summary>
    /// -1 marks "nothing recorded".
    /// </summary>
    private int targetId = -1;
    private object attack;
    private float requestedAt = float.NegativeInfinity;

    public void Clear()
    {
        targetId = -1;
        attack = null;
        requestedAt = float.NegativeInfinity;
    }

    public bool AlreadyRequested(int target, object nativeAttack, float now)
    {
        // A clock that runs backwards never suppresses a request.
        if (targetId != target || !CombatMath.Finite(now) || now < requestedAt) return false;
        // Reference comparison of the native attack objects: only the very same attack counts as
        // already answered.
        if (nativeAttack != null && attack != null) return nativeAttack == attack;
        // An attack that cannot be compared: only a request inside the window
        // counts, so a later dodge is not suppressed for the whole fight.
        return now - requestedAt < UnreadableAttackSeconds;
    }

    public void Record(int target, object nativeAttack, float now)
    {
        // A non-finite time would poison later comparisons, so it wipes the record instead.
        if (!CombatMath.Finite(now))
        {
            Clear();
            return;
        }
        targetId = target;
        attack = nativeAttack;
        requestedAt = now;
    }
}
