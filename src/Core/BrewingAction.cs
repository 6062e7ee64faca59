namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the body does this tick for a brewing job.</summary>
public enum BrewingAction
{
    Wait,
    Walk,
    Load,
    Tap,
    Collect,
    Done,
    Blocked,
}
