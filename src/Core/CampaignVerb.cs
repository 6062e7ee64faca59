namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignVerb : byte
    {
        Sweep,
        Get,
        Defeat,
        Explore,
        Build,
        Upgrade,
        Stock,
        Make
    }
}
