/*
 * Byte-sized verdict on a campaign trip; Open is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignTripVerdict : byte
    {
        Open,
        Waiting,
        WaitingForKeepAlive,
        Closed,
        Refused,
        NotMine
    }
}
