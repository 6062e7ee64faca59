namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The phase of a brewing job.</summary>
public enum BrewingPhase
{
    Idle,
    Load,
    Ferment,
    Collect,
    Done,
    Blocked,
}
