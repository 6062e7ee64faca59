namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why a structure build cannot go on; None when it can.</summary>
public enum BuildStructureBlock
{
    None,
    Busy,
    NoSite,
    NoPieces,
    NoStableDesign,
    NeedConsent,
    NeedTool,
    NeedStation,
    NeedMaterials,
    BudgetExceeded,
    Unsafe,
    Unsupported,
    SiteChanged,
    PieceLost,
    Interrupted,
    Other,
}
