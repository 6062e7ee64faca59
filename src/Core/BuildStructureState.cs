namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where a campaign's structure build stands.</summary>
public enum BuildStructureState
{
    Idle,
    Planning,
    Proposed,
    Building,
    Verifying,
    Paused,
    Blocked,
    Completed,
    Cancelled,
}
