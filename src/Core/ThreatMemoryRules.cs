namespace Altarex.Valheim.LivingCompanion.Core;

public static class ThreatMemoryRules {
    /// <summary>How long a threat that was targeting the companion stays counted
    /// after it was last seen.</summary>
    public const float VigilanceSeconds = 1.0f;
    /// <summary>Farthest distance at which such a threat stays counted.</summary>
    public const float MaximumDistance = 14f;

    /// <summary>
    /// sinceSeen must lie in [0, 1) with 1 excluded. distance must lie in [0, 14] with 14 included.
    /// </summary>
    public static bool StayVigilant(
            bool lastThreatTargetedNpc, bool threatAlive, float sinceSeen, float distance) =>
        lastThreatTargetedNpc && threatAlive
        && CombatMath.Finite(sinceSeen) && CombatMath.Finite(distance)
        && sinceSeen >= 0f && sinceSeen < VigilanceSeconds
        && distance >= 0f && distance <= MaximumDistance;
}
