/*
 * Byte-sized reason a campaign base spot is refused; None is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignBaseRefusal : byte
    {
        None,
        NotFinite,
        Interior,
        NoBuild,
        Threat,
        Water
    }
}
