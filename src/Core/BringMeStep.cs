namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the body does this tick for an errand.</summary>
public enum BringMeStep
{
    Fetch,
    Walk,
    Hand,
    End,
}
