namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// What started a source probe; Survey is the zero default.
    /// </summary>
    public enum SourceProbeOrigin
    {
        Survey,
        Reverify,
        HarvestScan,
        Asked
    }
}
