namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the death settlement did with one part of a build.</summary>
public enum PassiveBuildStep
{
    None,
    Kept,
    Unpaid,
    Placed,
}
