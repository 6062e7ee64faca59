/*
 * Byte-sized resource a chest right covers; Any is zero, and Bars is an alias sharing MetalBars's
 * value, so the two read the same.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestRightResource : byte
    {
        Any,
        Resin,
        Flint,
        Coal,
        Honey,
        Sap,
        Feathers,
        Eggs,
        MetalBars,
        AnimalFeed,
        Wood,
        Stone,
        Ore,
        Copper,
        Iron,
        Everything,
        Bars = MetalBars
    }
}
