namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What a block does to a brewing job: hold and retry, pause, or close it.</summary>
public enum BrewingBlockOutcome
{
    Hold,
    Pause,
    Close,
}
