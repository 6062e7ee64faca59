namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// What kind of place was seen. Stored as a byte: None is 0 and the valid kinds run from 1 to
    /// ObservedPlaceRules.LastKind (Camp); new kinds go after Camp.
    /// </summary>
    public enum ObservedPlaceKind : byte
    {
        None = 0,
        BerryBush,
        Plant,
        Flint,
        StoneDeposit,
        TreeGrove,
        /// <summary>A tree seen on its own; trees group into groves, so the same stored value as TreeGrove.</summary>
        Wood = TreeGrove,
        CopperOre,
        IronScrap,
        OtherOre,
        DungeonEntrance,
        Danger,
        Water,
        Camp
    }
}
