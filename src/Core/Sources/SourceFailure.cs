namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Failure kinds for using a source; None is the default.
    /// </summary>
    public enum SourceFailure
    {
        None,
        Unreachable,
        Unusable
    }
}
