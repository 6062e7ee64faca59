namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a progression goal asks for: an item in some quantity, or a tool of a skill and tier.</summary>
    public enum ProgressionGoalKind { Item, Tool }
}
