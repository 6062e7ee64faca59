/*
 * Byte-sized kind of campaign event; Finished is an alias of Done and shares its value, so the two
 * cannot be told apart once stored or compared.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignEventKind : byte
    {
        Accepted,
        Proposed,
        Resumed,
        Cancelled,
        Paused,
        PhaseSkipped,
        PhaseDone,
        PhaseStarted,
        Waiting,
        NeedHelp,
        Replanned,
        Blocked,
        Death,
        Done,
        ReturnToRole,
        Progress,
        Failed,
        Finished = Done
    }
}
