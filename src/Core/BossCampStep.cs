namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the body does this tick for the camp before a boss.</summary>
public enum BossCampStep
{
    Idle,
    Walk,
    Build,
    Eat,
    Rest,
    Done,
    Skipped,
}
