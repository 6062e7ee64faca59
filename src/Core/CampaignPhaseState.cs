/*
 * Byte-sized state of one campaign phase; Pending is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignPhaseState : byte
    {
        Pending,
        Running,
        Done,
        Blocked,
        Failed,
        Skipped
    }
}
