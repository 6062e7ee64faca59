namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>How the companion came to know a source. Stored as a byte.</summary>
    public enum SourceKnowledge : byte
    {
        SelfSeen = 0,
        Survey,
        SharedByPlayer
    }
}
