/*
 * Byte-sized hint about a campaign; Finished is zero, so the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignHint : byte
    {
        Finished,
        NothingFound,
        NoPath,
        CapacityRefused
    }
}
