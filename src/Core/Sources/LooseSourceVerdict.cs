namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Result of a loose source search; None is the default.
    /// </summary>
    public enum LooseSourceVerdict
    {
        None,
        Found,
        Inconclusive
    }
}
