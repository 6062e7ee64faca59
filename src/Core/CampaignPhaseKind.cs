namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The kind of one phase of a campaign; None is never stored.</summary>
public enum CampaignPhaseKind
{
    None,
    Prepare,
    Explore,
    FindLocation,
    Craft,
    Smelt,
    Brew,
    FoodProvide,
    StarterKit,
    BuildKit,
    BuildStation,
    BuildStructure,
    ChainItem,
    HuntCreature,
    DefeatCreature,
    TakeTrophy,
    DungeonExpedition,
    SummonBoss,
    FightBoss,
    Deliver,
    Recover,
    Wait,
    ReturnToRole,
}
