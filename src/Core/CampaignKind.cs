/*
 * Byte-sized kind of campaign goal; None is zero, so a default value names no goal kind.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignKind : byte
    {
        None,
        BossDefeat,
        ExploreBiome,
        Structure,
        StationLevel,
        ResourceStock,
        Consumable,
        SingleItem,
        Tool,
        ArmorSet,
        DungeonSweep,
        ItemSet
    }
}
