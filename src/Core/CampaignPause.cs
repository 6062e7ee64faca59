/*
 * Byte-sized reason a campaign is paused; None is zero, and the other values each name a distinct
 * cause.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignPause : byte
    {
        None,
        Death,
        OwnerLost,
        NewCommand,
        Reload,
        Permission,
        Conversation,
        Danger,
        CommanderAway,
        Manual
    }
}
