namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    public enum ObservedPlaceKind
    {
        None,
        Camp,
        BerryBush,
        Plant,
        Flint,
        StoneDeposit,
        TreeGrove,
        CopperOre,
        IronScrap,
        OtherOre,
        DungeonEntrance,
        Danger,
        Water,
        Wood,
        DestroyedBase
    }
}
