namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>
    /// Hold is zero, so a default step stands still.
    /// </summary>
    public enum ExplorationStepKind
    {
        Hold,
        Walk,
        Done,
    }
}
