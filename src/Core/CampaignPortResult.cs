/*
 * Byte-sized answer from a campaign port call; Ok is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignPortResult : byte
    {
        Ok,
        NotReady,
        Busy,
        Refused
    }
}
