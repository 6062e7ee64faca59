/*
 * Byte-sized reason a campaign delivery is refused; None is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignDeliverRefusal : byte
    {
        None,
        NotReady,
        NoChest,
        ChestFull,
        NoCargo,
        Busy,
        NoSpace
    }
}
