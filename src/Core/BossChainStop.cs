namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why a boss chain stopped; None while it runs.</summary>
public enum BossChainStop
{
    None,
    NoPlan,
    Attempts,
    Deaths,
    NotDefeated,
    DungeonAltar,
    ItemStands,
    Foreign,
    Reload,
    CampaignEnded,
}
