namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Whether to close a door behind the companion now, later, or not at all.</summary>
    public enum CloseDecision
    {
        Skip,
        Wait,
        Close,
    }
}
