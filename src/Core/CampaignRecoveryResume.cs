/*
 * Byte-sized choice of how a campaign recovers; NotOpen is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignRecoveryResume : byte
    {
        NotOpen,
        Resume,
        AskOpen,
        PlayerOrder,
        Waits
    }
}
