namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Source risk, Low to High, with values 0 to 2.
    /// </summary>
    public enum SourceRiskLevel
    {
        Low,
        Moderate,
        High
    }
}
