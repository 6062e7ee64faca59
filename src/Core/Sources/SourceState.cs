namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Source states with values 0 to 3, Exhausted to Active.
    /// </summary>
    public enum SourceState
    {
        Exhausted,
        Depleted,
        Present,
        Active
    }
}
