/*
 * Byte-sized place campaign goods go: chest, keep, or the commander.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignDelivery : byte
    {
        Chest,
        Keep,
        Commander
    }
}
