namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The kind of one stage in a boss chain's plan.</summary>
public enum BossChainStageKind
{
    Travel,
    ExploreBiome,
    FindAltar,
    GatherSummon,
    CraftSummon,
    SummonCoach,
    Craft,
    Gear,
    Food,
    Mead,
    ResistMead,
    CampKit,
    PortalKit,
    UnlockProduce,
    StageCamp,
    Summon,
    Fight,
    ReturnHome,
}
