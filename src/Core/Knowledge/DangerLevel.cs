namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>How dangerous a source or route is.</summary>
public enum DangerLevel
{
    Unknown,
    Harmless,
    Low,
    Moderate,
    High,
    Deadly,
}
