namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Outcomes of a progression check; Invalid is first, so an unset value reads as Invalid.
    /// </summary>
    public enum ProgressionStatus
    {
        Invalid,
        Unsupported,
        Satisfied,
        BudgetExceeded,
        Ready,
        NeedsHelp,
        NeedsStation,
        NeedsScout,
        NeedsSmelting,
        TechnologyUnknown
    }
}
