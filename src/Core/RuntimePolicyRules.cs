using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Pure observed-action policy.</summary>
public static class RuntimePolicyRules
{
    public const float CloseSelfDefenseReach = 3.6f;

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    public static bool ShouldRetreat(float healthFraction, float stamina, float maximumStamina, int observedEnemies,
        float healthThreshold = 0.3f, float reserveFraction = 0.2f)
    {
        // Both limits are clamped, reserve to 0.15–0.5 and health to 0.25–0.6. The stamina floor
        // is at least 8, e.g. maximum 100 at 0.2 gives 20, while maximum 30 gives 8 rather than 6.
        float clampedReserve = System.Math.Max(0.15f, System.Math.Min(0.5f, reserveFraction));
        float clampedThreshold = System.Math.Max(0.25f, System.Math.Min(0.6f, healthThreshold));
        // Any non-finite reading, or a non-positive maximum, counts as a reason to retreat.
        return !Finite(healthFraction) || !Finite(stamina) || !Finite(maximumStamina) || maximumStamina <= 0f
            || healthFraction <= clampedThreshold || stamina <= System.Math.Max(8f, maximumStamina * clampedReserve)
            || observedEnemies >= 4;
    }

    /// <summary>Attack-first may approach ordinary tracked hostiles.  Self-defence may
    /// enter close range when a monster is already attacking or has focused on the
    /// controlled NPC.</summary>
    public static bool CanEngage(bool attackFirst, bool recentlyAttacked, bool targetingNpc,
        bool targetingCommander, bool stay, float distance, float distanceFromAnchor, bool noChase)
    {
        // 14 m matches the sight range used by the defence checks below. NaN or negative distances
        // never engage.
        if (!Finite(distance) || !Finite(distanceFromAnchor) || distance < 0f || distanceFromAnchor < 0f || distance > 14f)
            return false;
        if (!(attackFirst || recentlyAttacked || targetingNpc || targetingCommander)) return false;
        // Stay fights only within close reach.
        if (stay && distance > CloseSelfDefenseReach) return false;
        // Under no-chase, a target farther than 8 m from the anchor is still fought only in close
        // self-defence. A threat to the commander alone does not qualify.
        return !noChase || distanceFromAnchor <= 8f || ((recentlyAttacked || targetingNpc) && distance <= CloseSelfDefenseReach);
    }
    /// <summary>The no-chase zone is measured from the companion's own anchor.</summary>
    public static bool MayApproachTarget(bool stay, bool commanderActive, bool noChase, float targetDistanceFromAnchor) =>
        !stay && commanderActive && Finite(targetDistanceFromAnchor) && targetDistanceFromAnchor >= 0f
            && (!noChase || targetDistanceFromAnchor <= 8f);

    /// <summary>Being attacked or targeted outside the allowed attack zone holds
    /// position; escape is reserved for a ranged threat.</summary>
    public static OutsideZoneResponse RespondOutsideAttackZone(bool permittedAttack, bool recentlyAttacked,
        bool targetingNpc, bool threatRanged) =>
        EscapeOutsideAttackZone(permittedAttack, recentlyAttacked, targetingNpc)
            ? (threatRanged ? OutsideZoneResponse.Escape : OutsideZoneResponse.Hold)
            : OutsideZoneResponse.None;

    /// <summary>Retaliation or interception requires a visible character within sight
    /// range that attacked or targets the companion or the commander.</summary>
    public static bool CanDefendFromObservedThreat(bool visible, bool recentlyAttacked,
        bool targetingNpc, bool targetingCommander, float distance) =>
        visible && Finite(distance) && distance >= 0f && distance <= 14f
            && (recentlyAttacked || targetingNpc || targetingCommander);

    /// <summary>
    /// Without an active commander, attack-first and commander targeting are ignored and the
    /// companion is treated as Stay, so it only strikes back within 3.6 m.
    /// </summary>
    public static bool CanAttackObservedTarget(bool commanderActive, bool attackFirst, bool recentlyAttacked,
        bool targetingNpc, bool targetingCommander, bool stay, float distance, float distanceFromAnchor, bool noChase)
    =>
        CanEngage(commanderActive && attackFirst, recentlyAttacked, targetingNpc,
            commanderActive && targetingCommander, stay || !commanderActive, distance, distanceFromAnchor, noChase);

    /// <summary>0 no defence, 1 observed threat, 2 ready to close, 3 attacked, 4 attacked and ready to close.</summary>
    public static int ObservedDefensePriority(bool visible, bool recentlyAttacked, bool targetingNpc,
        bool targetingCommander, bool inAttack, float distance)
    {
        if (!CanDefendFromObservedThreat(visible, recentlyAttacked, targetingNpc, targetingCommander, distance)) return 0;
        // 5 m is the closing range; being attacked or targeted ranks above a threat only to the
        // commander.
        if (recentlyAttacked || targetingNpc) return inAttack && distance <= 5f ? 4 : 3;
        return inAttack && distance <= 5f ? 2 : 1;
    }

    /// <summary>A recent attacker stays observable for ten seconds while it is
    /// within sight range.</summary>
    public static bool RecentAttackerCanBeObserved(float elapsed, float distance) =>
        Finite(elapsed) && Finite(distance) && elapsed >= 0f
            && elapsed < 10f && distance >= 0f
            && distance <= 14f;

    /// <summary>Attack responses outside the allowed no-chase/leash area must hold
    /// or retreat.</summary>
    public static bool EscapeOutsideAttackZone(bool permittedAttack, bool recentlyAttacked, bool targetingNpc)
        => !permittedAttack && (recentlyAttacked || targetingNpc);

    /// <summary>Only the full weapon cost plus the retreat reserve leaves the
    /// companion able to withdraw after the swing.</summary>
    public static bool HasAttackReserve(float stamina, float nativeCost, float maximumStamina,
        float reserveFraction = 0.2f)
    {
        // For example, cost 15 with maximum 100 and reserve 0.2 needs 15 + 20 + 0.1 = 35.1
        // stamina.
        if (!Finite(stamina) || !Finite(nativeCost) || !Finite(maximumStamina) || nativeCost < 0f
            || maximumStamina <= 0f)
            return false;
        // A small margin guards against rounding of the game state.
        return stamina >= nativeCost + System.Math.Max(8f, maximumStamina * System.Math.Max(0.15f, System.Math.Min(0.5f, reserveFraction))) + 0.1f;
    }

    /// <summary>Uses the sampled weapon cost whenever that sample is known.</summary>
    public static bool HasAttackReserve(float stamina, FinalStaminaCost finalCost,
        float maximumStamina, float reserveFraction = 0.2f) =>
        finalCost.Valid && HasAttackReserve(stamina, finalCost.Value, maximumStamina, reserveFraction);

    public enum AttackStaminaVerdict : byte { Swing, Hold, Retreat }

    public enum OutsideZoneResponse { None, Hold, Escape }

    public static AttackStaminaVerdict AttackStamina(float stamina, float nativeCost,
        float maximumStamina, float reserveFraction, bool beingHit)
    {
        // Unusable inputs hold rather than retreat.
        if (!Finite(stamina) || !Finite(nativeCost) || !Finite(maximumStamina) || nativeCost < 0f || maximumStamina <= 0f)
            return AttackStaminaVerdict.Hold;
        // Under attack the reserve is waived: the swing goes ahead while stamina exceeds the cost,
        // otherwise the companion retreats instead of holding.
        return !beingHit
            ? (HasAttackReserve(stamina, nativeCost, maximumStamina, reserveFraction)
                ? AttackStaminaVerdict.Swing
                : AttackStaminaVerdict.Hold)
            : (stamina > nativeCost ? AttackStaminaVerdict.Swing : AttackStaminaVerdict.Retreat);
    }

    /// <summary>A companion may only damage enemies.</summary>
    public static bool AllowCharacterDamage(bool companionAttacker, bool enemy) => !companionAttacker || enemy;

    /// <summary>Collection modes touch an asynchronous drop; immobile Stay and
    /// Retreat must remain visibly safe while the drop arrives.</summary>
    public static bool IsSafePendingControl(int mode) => mode == RoleMissionRules.Stay || mode == RoleMissionRules.Retreat;

    /// <summary>A modest deadband around the commander avoids oscillation.</summary>
    public static bool HoldFollowPosition(bool holding, float commanderDistance) =>
        !Finite(commanderDistance) || commanderDistance < 0f
            || commanderDistance <= 3f
            || (holding && commanderDistance < 4.5f);

    /// <summary>A held retreat still shows present danger when one actually landed hit
    /// exhausts or nearly exhausts remaining health.</summary>
    public static bool ObservedHitThreatensRemainingHealth(float health, float actualRecentDamage) =>
        !Finite(health) || !Finite(actualRecentDamage) || health <= 0f
        || (actualRecentDamage > 0f && health <= actualRecentDamage * 1.25f);

    /// <summary>Running is for genuine repositioning.</summary>
    public static bool CanSprint(float stamina, float maximum, float distance, bool retreat)
    {
        // Sprinting needs at least max(20, 35% of maximum), e.g. 35 of 100. It also needs a gap
        // over 7 m, or over 1.5 m when retreating.
        float threshold = retreat ? 1.5f : 7f;
        return Finite(stamina) && Finite(maximum) && Finite(distance)
            && maximum > 0f && stamina >= System.Math.Max(20f, maximum * 0.35f) && distance > threshold;
    }

    /// <summary>
    /// Same set of modes as RoleMissionRules.IsMissionMode.
    /// </summary>
    public static bool IsWorkMode(int mode) =>
        mode == RoleMissionRules.Collect || mode == RoleMissionRules.Forage
        || mode == RoleMissionRules.Economy || mode == RoleMissionRules.Build
        || mode == RoleMissionRules.Scout;

    /// <summary>An archive saved while a long-running work order was
    /// locally honouring danger describes that temporary override, not the
    /// player's intent; resume from the current work order instead.</summary>
    public static int ResolveResumeMode(int currentMode, int savedMode) =>
        IsWorkMode(currentMode) ? currentMode : savedMode;
}

/// <summary>
/// A follow detour may begin within 3 m of the commander. It lasts under 2 s and only while the
/// companion stays within 4.5 m of the commander, and the target within 6 m of the commander and 9
/// m of the companion.
/// </summary>
public static class FollowActivityRules
{
    public const int Schema = 1;
    public const float BeginDistance = 3f, CommanderLeash = 4.5f, TargetLeash = 6f;
    public const float LocalRadius = 9f, DetourSeconds = 2f, RetrySeconds = 20f;
    /// <summary>
    /// NaN, infinite or negative values fail every check, which ends a detour.
    /// </summary>
    static bool FiniteNonNegative(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    public static bool CanBegin(float commanderDistance) =>
        FiniteNonNegative(commanderDistance) && commanderDistance <= BeginDistance;
    public static bool WithinLeash(float commanderDistance, float targetCommanderDistance, float targetNpcDistance) =>
        FiniteNonNegative(commanderDistance) && FiniteNonNegative(targetCommanderDistance) && FiniteNonNegative(targetNpcDistance) &&
        commanderDistance <= CommanderLeash && targetCommanderDistance <= TargetLeash && targetNpcDistance <= LocalRadius;
    public static bool ContinueDetour(float elapsed, float commanderDistance,
        float targetCommanderDistance, float targetNpcDistance) =>
        FiniteNonNegative(elapsed) && elapsed < DetourSeconds && WithinLeash(commanderDistance, targetCommanderDistance, targetNpcDistance);
}

/// <summary>Reports a stall when six seconds pass without observable progress.</summary>
public sealed class NavigationProgress
{
    float elapsed, startingDistance, bestDistance, travel;
    public void Reset(float distance) { elapsed = travel = 0f; startingDistance = bestDistance = distance; }
    public bool Stalled(float dt, float distance, float displacement)
    {
        // Unusable distance or time counts as a stall at once.
        if (float.IsNaN(distance) || float.IsInfinity(distance) || dt < 0f || float.IsNaN(dt) || float.IsInfinity(dt)) return true;
        // Each call adds at most half a second, so a single long frame cannot trip the six-second
        // stall.
        elapsed += System.Math.Min(dt, 0.5f); bestDistance = System.Math.Min(bestDistance, distance);
        if (!float.IsNaN(displacement) && !float.IsInfinity(displacement)) travel += System.Math.Max(0f, displacement);
        // Progress needs both a best distance at least 0.4 m closer and 0.2 m of actual movement.
        // Progress restarts the measurement from the current distance.
        if (startingDistance - bestDistance >= 0.4f && travel >= 0.2f) { Reset(distance); return false; }
        return elapsed >= 6f;
    }
}
