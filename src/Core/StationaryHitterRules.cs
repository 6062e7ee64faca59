using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One named rule family: a target measured standing still, nobody else
/// swinging, and the bot's own weapon/room combination able to step out of it.
/// The rule never acts unless that whole set holds.</summary>
public static class StationaryHitterRules {
    public const float DefaultAttackRange = 4f;
    public const float DefaultRadius = 0.7f;
    public const float ReachMargin = 1f;
    /// <summary>
    /// 4 + 0.7 + 1 = 5.7.
    /// </summary>
    public const float DefaultReach = DefaultAttackRange + DefaultRadius + ReachMargin;

    public const float StillSpeed = 0.05f;
    public const float HealthyFraction = 0.55f;
    public const float HealthyShareCap = 0.4f;
    public const float LightHitShare = 0.3f;
    public const int PermittedAttackClass = 4;
    public const float PermittedAttackBonus = 8f;
    public const float DefaultWindup = 1.3f;
    public const int PunishSwings = 2;
    public const float SwingMargin = 0.15f;
    public const float DefaultInterval = 3f;
    public const float DefaultRecovery = 1.2f;
    public const float OwnSwingCap = 2f;

    /// <summary>
    /// Both speeds must be finite, non-negative and at most 0.05.
    /// </summary>
    public static bool IsStationary(float walkSpeed, float runSpeed) =>
        CombatMath.Finite(walkSpeed) && CombatMath.Finite(runSpeed) && walkSpeed >= 0f && runSpeed >= 0f
        && walkSpeed <= StillSpeed && runSpeed <= StillSpeed;

    /// <summary>
    /// Worked example: range 0 and radius 0.5 give 4 + 0.5 + 1 = 5.5.
    /// </summary>
    public static float Reach(float attackRange, float hitterRadius) {
        float range = CombatMath.Finite(attackRange) && attackRange > 0f ? attackRange : DefaultAttackRange;
        // NaN and non-positive radii are treated as absent, not as error cases.
        float radius = CombatMath.Finite(hitterRadius) && hitterRadius > 0f ? hitterRadius : 0f;
        return range + radius + ReachMargin;
    }

    /// <summary>Pure geometry - the live site supplies the distance and the reach,
    /// this decides whether the contact exists.</summary>
    public static bool CanHit(float distance, float reach) =>
        CombatMath.Finite(distance) && CombatMath.Finite(reach) && distance >= 0f && distance <= reach;

    /// <summary>Sums the high hit of the stationary entries among the contributing
    /// ones, and counts them.</summary>
    public static float Subtotal(ThreatEntry[] entries, bool[] stationary, int count, out int contributors) {
        // Both outputs stay zero when either array is null.
        contributors = 0;
        if (entries == null || stationary == null) { return 0f; }
        float high = 0f;
        // At most six contributing entries are walked.
        for (int step = 0, position = 0;
             position < count && position < entries.Length && position < stationary.Length && step < 6;
             position++) {
            // Every contributing entry uses up one of the six steps, stationary or not.
            if (!MultiThreatRules.Contributes(entries[position])) { continue; }
            step++;
            if (!stationary[position]) { continue; }
            high += entries[position].Hit.High;
            contributors++;
        }
        return high;
    }

    /// <summary>While the bot is healthy, the stationary hitter counts at most
    /// HealthyShareCap of max health toward the aggregate; otherwise the total is
    /// left exactly as summed.</summary>
    public static float JudgedAggregate(float aggregateHigh, float stationaryHigh, float health, float maxHealth) {
        if (!CombatMath.Finite(aggregateHigh) || !CombatMath.Finite(stationaryHigh)
            || !CombatMath.Finite(health) || !CombatMath.Finite(maxHealth) || maxHealth <= 0f
            || stationaryHigh <= 0f || aggregateHigh <= 0f) { return aggregateHigh; }
        // Below 55% health the cap is lifted and the full sum counts.
        if (health < maxHealth * HealthyFraction) { return aggregateHigh; }
        float capped = Math.Min(stationaryHigh, aggregateHigh);
        float line = maxHealth * HealthyShareCap;
        // Worked example: max health 100, an aggregate of 90 and a stationary share of 60 give a
        // line of 40, so 90 - 60 + 40 = 70.
        return capped <= line ? aggregateHigh : aggregateHigh - capped + line;
    }

    public static bool LightHit(float worstHit, float maxHealth) =>
        CombatMath.Finite(worstHit) && CombatMath.Finite(maxHealth) && maxHealth > 0f
        && worstHit >= 0f && worstHit <= maxHealth * LightHitShare;
    /// <summary>
    /// Raises the priority to at least class 4 and never lowers it.
    /// </summary>
    public static int PermittedPriority(int priority) => Math.Max(priority, PermittedAttackClass);
    public static float PermittedScore(float score) => score + PermittedAttackBonus;

    public static float Windup(float learned) =>
        CombatMath.Finite(learned) && learned > 0f ? learned : DefaultWindup;

    // The profile's own cap bounds how many swings the stationary case spends.
    public static int SwingCap(int playbookCap) => playbookCap > 0 ? playbookCap : PunishSwings;

    /// <summary>
    /// Non-finite or non-positive values pass through unchanged. Valid ones are capped at 2s.
    /// </summary>
    public static float OwnSwing(float learned) =>
        !CombatMath.Finite(learned) || learned <= 0f
            ? learned
            : Math.Min(learned, OwnSwingCap);

    /// <summary>
    /// Worked example: after a strike, interval 3 and 1s since the start give 2. A larger positive
    /// read wins.
    /// </summary>
    public static float CooldownFloor(float read, bool struck, float sinceStart, float interval) {
        float floor = CombatMath.Finite(read) && read > 0f ? read : 0f;
        if (!struck || !CombatMath.Finite(sinceStart) || sinceStart < 0f) { return floor; }
        float period = CombatMath.Finite(interval) && interval > 0f ? interval : DefaultInterval;
        return Math.Max(floor, Math.Max(0f, period - sinceStart));
    }

    /// <summary>
    /// A positive read is returned as-is. Otherwise 0.5s after the hit leaves 1.2 - 0.5 = 0.7.
    /// </summary>
    public static float RecoveryFloor(float read, bool struck, float sinceHit) {
        if (CombatMath.Finite(read) && read > 0f) { return read; }
        if (!struck || !CombatMath.Finite(sinceHit)) { return 0f; }
        return Math.Max(0f, DefaultRecovery - Math.Max(0f, sinceHit));
    }

    /// <summary>
    /// Only applies when no weapon-family answer is set (punishSwings below zero).
    /// </summary>
    public static bool SwingAtOnce(bool permitted, bool light, bool inAttack, int punishSwings) =>
        permitted && light && !inAttack && punishSwings < 0;

    /// <summary>True when the rule is permitted and the bot's weapon reaches the
    /// standing target, so one stepping commitment closes the gap.</summary>
    public static bool CloseInIsFree(bool permitted, float distance, float reach) =>
        permitted && CanHit(distance, reach);
}
