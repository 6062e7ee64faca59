namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Outcome of a source update; Rejected is zero, the default.
    /// </summary>
    public enum SourceChange
    {
        Rejected,
        Added,
        Unchanged,
        Upgraded,
        Refreshed
    }
}
