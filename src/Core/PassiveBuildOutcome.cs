namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Whether a build interrupted by death was settled.</summary>
public enum PassiveBuildOutcome
{
    Open,
    Settled,
    NotSaved,
}
