namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How the companion gets out of a boss's reach: not at all, straight away from it, sideways, along the arena's edge past a blocker, or holding where it stands.</summary>
public enum BossRetreatKind
{
    None,
    Away,
    Sideways,
    Edge,
    Hold,
}
