namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignStatus : byte
    {
        None,
        Proposed,
        Running,
        Paused,
        Blocked,
        NeedHelp,
        Done,
        Cancelled,
        Failed,
        Idle
    }
}
