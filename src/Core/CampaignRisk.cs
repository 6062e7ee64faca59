namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How risky a campaign phase is, from None up to Extreme.</summary>
public enum CampaignRisk
{
    None,
    Low,
    Medium,
    High,
    Extreme,
}
