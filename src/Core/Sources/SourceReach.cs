namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Whether the companion could walk to a source. Unknown until she has tried. Stored as a byte.</summary>
    public enum SourceReach : byte
    {
        Unknown = 0,
        Reachable,
        Unreachable
    }
}
