namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Source evidence kinds in a chain, stored as a byte; None is zero.
    /// </summary>
    public enum ChainSourceEvidence : byte
    {
        None,
        ToolRoute,
        LooseInside,
        Remembered,
        LooseBeyond,
        Unresolved
    }
}
