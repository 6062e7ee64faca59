/*
 * Byte-sized result of loading stored campaign state; Ok is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignLoadStatus : byte
    {
        Ok,
        Missing,
        Corrupt,
        Unsupported,
        Foreign
    }
}
