namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>What one sighting did to source memory.</summary>
    public enum SourceChange : byte
    {
        Rejected = 0,
        Unchanged,
        Added,
        Refreshed,
        Upgraded
    }
}
