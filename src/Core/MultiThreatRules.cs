/*
 * Ranks attackers and judges how dangerous they are together. Score rates a single ThreatEntry.
 * Beats compares a challenger with the current best and gives the previously chosen target a
 * bonus, so the choice does not flip on small changes. AggregateHigh sums the high-damage
 * estimates of the entries that Contributes admits, and AssessAggregate compares that sum with the
 * companion's health.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;

public readonly struct ThreatEntry
{
    public ThreatEntry(int id, ThreatEstimate hit, float distance, bool targetsNpc, bool targetsCommander,
        bool inAttack, bool ranged, float eta)
    {
        Id = id;
        Hit = hit;
        Distance = distance;
        TargetsNpc = targetsNpc;
        TargetsCommander = targetsCommander;
        InAttack = inAttack;
        Ranged = ranged;
        Eta = eta;
    }

    public int Id { get; }
    public ThreatEstimate Hit { get; }
    public float Distance { get; }
    public bool TargetsNpc { get; }
    public bool TargetsCommander { get; }
    public bool InAttack { get; }
    public bool Ranged { get; }
    public float Eta { get; }
}

/// <summary>
/// Picks which of several attackers to face and sums the damage they can
/// deal together.
/// </summary>
public static class MultiThreatRules
{
    public const float SwitchMargin = 1f;
    public const float FreshBonus = 2f;
    public const float FreshSeconds = 1f;
    public const float ImminentEta = 1f;
    public const float SoonEta = 2.5f;
    public const float AggregateWindow = 2.5f;
    public const float NearDistance = 4f;
    public const int MaximumContributors = 6;
    public const float AttackHoldBonus = 3f;

    /// <summary>
    /// Trace for a threat that targets the NPC, is attacking, has a likely hit of 30 against 100
    /// max health and stands 6 away: 4 + 3 + 1.2 − 0.9 = 7.3. Distance is capped at 14, and a
    /// non-finite distance counts as 14. A non-finite eta counts as 99, which adds no urgency.
    /// </summary>
    public static float Score(ThreatEntry e, float maxHealth)
    {
        var distance = CombatMath.Finite(e.Distance) ? CombatMath.Clamp(e.Distance, 0f, 14f) : 14f;
        var eta = CombatMath.Finite(e.Eta) ? e.Eta : 99f;
        var score = e.TargetsNpc ? 4f : e.TargetsCommander ? 2f : 0f;
        score += e.InAttack ? 3f : eta <= ImminentEta ? 2f : eta <= SoonEta ? 1f : 0f;
        if (e.Hit.Valid && CombatMath.Finite(maxHealth) && maxHealth > 0f)
            score += CombatMath.Clamp(e.Hit.Likely / maxHealth * 4f, 0f, 4f);
        if (e.Ranged)
            score += 0.5f;
        return score - distance * 0.15f;
    }

    public static bool Beats(int priority, float score, bool isPrevious, float previousHeldSeconds,
        int bestPriority, float bestScore, bool bestIsPrevious, float bestHeldSeconds)
    {
        // Priority decides outright, and scores only matter between equal priorities. The small
        // epsilon makes an exact tie keep the current best.
        if (priority != bestPriority)
            return priority > bestPriority;
        return score + PreviousBonus(isPrevious, previousHeldSeconds) >
            bestScore + PreviousBonus(bestIsPrevious, bestHeldSeconds) + 0.0001f;
    }

    /// <summary>
    /// The current target keeps a margin against a switch, larger while it
    /// was picked only a moment ago.
    /// </summary>
    public static float PreviousBonus(bool isPrevious, float heldSeconds)
    {
        // A target held for 0.5 s gets 3. A target held for 2 s, or with a non-finite held time,
        // gets 1.
        if (!isPrevious)
            return 0f;
        if (!CombatMath.Finite(heldSeconds) || heldSeconds >= FreshSeconds)
            return SwitchMargin;
        return SwitchMargin + FreshBonus;
    }

    public static float PreviousBonus(bool isPrevious, float heldSeconds, float holdBonus)
    {
        if (!isPrevious)
            return 0f;
        // The caller's hold bonus can raise the margin but never lower it below the time-based
        // one. A non-finite hold bonus counts as 0.
        return Math.Max(CombatMath.Finite(holdBonus) ? holdBonus : 0f, PreviousBonus(true, heldSeconds));
    }

    public static bool Beats(int priority, float score, bool isPrevious, float previousHeldSeconds,
        int bestPriority, float bestScore, bool bestIsPrevious, float bestHeldSeconds, float holdBonus)
    {
        if (priority != bestPriority)
            return priority > bestPriority;
        return score + PreviousBonus(isPrevious, previousHeldSeconds, holdBonus) >
            bestScore + PreviousBonus(bestIsPrevious, bestHeldSeconds, holdBonus) + 0.0001f;
    }

    public static bool Contributes(ThreatEntry e)
    {
        var eta = CombatMath.Finite(e.Eta) ? e.Eta : 99f;
        var distance = CombatMath.Finite(e.Distance) ? e.Distance : 99f;
        // Entries without a valid hit estimate never count. A threat aimed at the NPC counts while
        // attacking, when arriving within 2.5 s, within 4 distance, or when ranged. Any other
        // threat counts only within 2.5 distance and while attacking or arriving within 1 s.
        if (!e.Hit.Valid)
            return false;
        if (e.TargetsNpc)
            return e.InAttack || eta <= SoonEta || distance <= NearDistance || e.Ranged;
        return distance <= 2.5f && (e.InAttack || eta <= ImminentEta);
    }

    public static float AggregateHigh(ThreatEntry[] entries, int count, out int contributors)
    {
        contributors = 0;
        var total = 0f;
        if (entries == null)
            return 0f;
        // At most six contributors are summed, taken in array order from the first count entries.
        // A count past the array's length is clamped, and a null array gives 0.
        for (var i = 0; i < count && i < entries.Length && contributors < MaximumContributors; i++)
        {
            if (!Contributes(entries[i]))
                continue;
            total += entries[i].Hit.High;
            contributors++;
        }
        return total;
    }

    public static SurvivalRisk AssessAggregate(float health, float maxHealth, float aggregateHigh,
        float retreatHealthFraction)
    {
        // Any non-finite input, a negative health or damage value, or a non-positive maximum is
        // treated as the worst case.
        if (!CombatMath.Finite(health) || !CombatMath.Finite(maxHealth) || !CombatMath.Finite(aggregateHigh) ||
            !CombatMath.Finite(retreatHealthFraction) || maxHealth <= 0f || health < 0f || aggregateHigh < 0f)
            return SurvivalRisk.Lethal;
        // Example with max health 100 and fraction 0.3, so the retreat line is 30. At health 80, a
        // combined 80 is Lethal; 60 leaves 20, below the line, and is Costly; 40 leaves 40 and is
        // Acceptable. The fraction is clamped to 0.22–0.45.
        var retreat = maxHealth * CombatMath.Clamp(retreatHealthFraction, 0.22f, 0.45f);
        if (health <= aggregateHigh)
            return SurvivalRisk.Lethal;
        return health - aggregateHigh < retreat ? SurvivalRisk.Costly : SurvivalRisk.Acceptable;
    }
}
