namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Kinds of step in a progression plan; UseExistingStock is the default.
    /// </summary>
    public enum ProgressionStepKind
    {
        UseExistingStock,
        Harvest,
        Smelt,
        Craft,
        NeedHelp,
        Scout,
        NeedStation,
        Deliver
    }
}
