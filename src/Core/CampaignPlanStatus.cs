/*
 * Byte-sized status of a campaign plan; Planned is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignPlanStatus : byte
    {
        Planned,
        Ready,
        Satisfied,
        NeedsHelp,
        Blocked,
        TooBig,
        Invalid
    }
}
