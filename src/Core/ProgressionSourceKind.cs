namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where a raw progression item comes from.</summary>
    public enum ProgressionSourceKind { ToolHarvest, Pickup, CreatureDrop, Other }
}
