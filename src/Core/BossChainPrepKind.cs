namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The kind of preparation job of a boss chain.</summary>
public enum BossChainPrepKind
{
    None,
    Table,
    Gear,
    Food,
    Mead,
    ResistMead,
    CampKit,
    PortalKit,
    Explore,
}
