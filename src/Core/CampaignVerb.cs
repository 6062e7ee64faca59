/*
 * Byte-sized verb of a campaign order; Get is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignVerb : byte
    {
        Get,
        Make,
        Build,
        Defeat,
        Explore,
        Stock,
        Upgrade,
        Sweep
    }
}
