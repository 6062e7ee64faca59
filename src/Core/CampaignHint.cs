namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What an errand tells the campaign about how it went, so the next plan can take it into account.</summary>
    public enum CampaignHint
    {
        NothingFound,
        NoPath,
        CapacityRefused,
        Finished,
    }
}
