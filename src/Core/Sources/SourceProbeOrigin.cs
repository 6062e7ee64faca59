namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Why an area was looked over. Stored as a byte.</summary>
    public enum SourceProbeOrigin : byte
    {
        Survey = 0,
        Reverify,
        HarvestScan,
        Asked
    }
}
