namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How a target's amount reads (CampaignTarget.Mode): Needed is the absolute count to hold;
    /// Total counts on top of what is already held, and the planner rewrites it to Needed once.
    /// </summary>
    public enum CampaignAmount : byte
    {
        Needed = 0,
        Total = 1
    }
}
