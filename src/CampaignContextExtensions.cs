/*
 * Copies six safety flags from a live-facts snapshot onto the campaign context, with
 * UnsafeEnvironment becoming Hazard. CampaignContextReader.Refresh calls it on every refresh.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CampaignContextExtensions
    {
        internal static void UnsafeFlags(this CampaignContext ctx, in CampaignLiveFacts live)
        {
            ctx.ThreatNear = live.ThreatNear;
            ctx.InCombat = live.InCombat;
            ctx.Hazard = live.UnsafeEnvironment;
            ctx.ConversationOpen = live.ConversationOpen;
            ctx.DeathRecoveryActive = live.DeathRecoveryActive;
            ctx.OtherExecutorBusy = live.OtherExecutorBusy;
        }
    }
}
