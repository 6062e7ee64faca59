/*
 * Byte-sized reply to a campaign resume attempt; NotOpen is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignResumeCode : byte
    {
        NotOpen,
        PermissionOff,
        Proposed,
        SpentLimits,
        AlreadyRunning,
        Resumed
    }
}
