namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// How a source became known; SelfSeen is the default.
    /// </summary>
    public enum SourceKnowledge
    {
        SelfSeen,
        Survey,
        SharedByPlayer
    }
}
