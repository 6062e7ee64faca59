/*
 * Byte-sized chest category; None is zero, and ChestSortClassifier returns every value except
 * None, SortMe and Unlabeled.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestSortCategory : byte
    {
        None,
        Weapon,
        Armor,
        Tool,
        Food,
        Cooking,
        OreMetal,
        WoodStone,
        Hide,
        Seed,
        Potion,
        Other,
        SortMe,
        Unlabeled
    }
}
