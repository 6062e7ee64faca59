/*
 * Byte-sized kind of campaign target; Creature is zero and so the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignTargetKind : byte
    {
        Creature,
        Item,
        Stock,
        Dungeon,
        Station,
        Structure,
        Boss,
        Biome
    }
}
