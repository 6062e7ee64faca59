/*
 * Byte-sized group of chest goods; Basic is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestGoodsGroup : byte
    {
        Basic,
        FuelAndBars,
        FarmGoods,
        AnimalFeed
    }
}
