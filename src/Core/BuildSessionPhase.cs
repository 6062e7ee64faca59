namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The phase of a structure build session; None is never stored.</summary>
public enum BuildSessionPhase
{
    None,
    Proposed,
    Idle,
    Building,
    Verifying,
    Paused,
    Blocked,
    Completed,
    Cancelled,
}
