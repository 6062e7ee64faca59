/*
 * Byte-sized category a campaign name belongs to; Boss is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignNameCategory : byte
    {
        Boss,
        Creature,
        Biome,
        Station,
        Piece,
        Structure,
        Item,
        Location
    }
}
