/*
 * Int-backed, unlike most of its neighbours, with None at zero as the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where a campaign stands.</summary>
public enum CampaignStatus
{
    None,
    Proposed,
    Idle,
    Running,
    Paused,
    Blocked,
    NeedHelp,
    Done,
    Failed,
    Cancelled,
}
