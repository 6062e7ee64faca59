namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The answer to a request to start a campaign.</summary>
public enum CampaignStartCode
{
    Started,
    Accepted,
    Proposed,
    AlreadyOpen,
    Satisfied,
    NeedsHelp,
    Invalid,
}
