namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Tolerance when picking sources; Careful is the zero default.
    /// </summary>
    public enum SourceTolerance
    {
        Careful,
        Normal
    }
}
