namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>What is left at a source. Stored as a byte; a sighting may report Present or Depleted, never Exhausted.</summary>
    public enum SourceState : byte
    {
        Present = 0,
        Depleted,
        Exhausted
    }
}
