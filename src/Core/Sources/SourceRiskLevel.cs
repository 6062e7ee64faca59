namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>How risky the trip to a source is, by its risk points.</summary>
    public enum SourceRiskLevel : byte
    {
        Low = 0,
        Moderate,
        High
    }
}
