namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Reachability of a source; Reachable is zero and the default.
    /// </summary>
    public enum SourceReach
    {
        Reachable,
        Unreachable
    }
}
