namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignRisk : byte
    {
        None,
        Low,
        Medium,
        High,
        Extreme
    }
}
