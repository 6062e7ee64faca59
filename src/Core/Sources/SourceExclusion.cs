namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Why a source was left out of a query's answer, in the order the checks run.</summary>
    public enum SourceExclusion : byte
    {
        None = 0,
        Exhausted,
        Untrusted,
        Blocked,
        Unreachable,
        NeedsBetterTool,
        TooFar,
        TooRisky
    }
}
