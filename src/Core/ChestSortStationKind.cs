using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Crafting stations and gardens a chest may stand near; a set, since a chest can be near several.</summary>
    [Flags]
    public enum ChestSortStationKind : byte
    {
        None = 0,
        Workbench = 1 << 0,
        Forge = 1 << 1,
        Cauldron = 1 << 2,
        Fermenter = 1 << 3,
        Smelter = 1 << 4,
        Stonecutter = 1 << 5,
        Artisan = 1 << 6,
        Garden = 1 << 7
    }
}
