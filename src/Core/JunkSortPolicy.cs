namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What an item is for, as far as pack sorting is concerned.</summary>
    public enum JunkKind : byte
    {
        /// <summary>
        /// Other is 0, so an item that was never classified falls into Other.
        /// </summary>
        Other = 0,
        Material,
        Trophy,
        Tool,
        Weapon,
        Armor,
        Ammo,
        Food,
        Potion,
        Seed,
        Quest,
    }

    /// <summary>
    /// Why a pass refused.
    /// </summary>
    public enum JunkRefusal : byte
    {
        /// <summary>
        /// None is 0: a zeroed result carries no refusal.
        /// </summary>
        None = 0,
        Disabled,
        PackNotFull,
        ChestAvailable,
        NothingToDrop,
        BadInput,
    }
}
