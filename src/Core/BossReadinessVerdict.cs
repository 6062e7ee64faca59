/*
 * Mutable result of a boss readiness check. Pass() gives a ready verdict summarised as "ready";
 * otherwise Block and Missing describe what is lacking.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class BossReadinessVerdict
    {
        public bool Ready;
        public CampaignBlock Block;
        public static BossReadinessVerdict Pass() => new BossReadinessVerdict { Ready = true, Summary = "ready" };
        public List<CampaignNeed> Missing = new List<CampaignNeed>();
        public string Summary = "";
    }
}
