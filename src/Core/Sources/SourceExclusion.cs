namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Why a known source is excluded; None is the zero default.
    /// </summary>
    public enum SourceExclusion
    {
        None,
        Exhausted,
        Untrusted,
        Blocked,
        Unreachable,
        NeedsBetterTool,
        TooFar,
        TooRisky
    }
}
