/*
 * Declares the upgrade vocabulary: offer kinds, the slot, how a need is sourced, the readiness
 * state, the target category, the verdict and the why-code. Each enum is byte-backed with a named
 * zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum GearUpgradeOffer : byte
    {
        None = 0,
        NoRight = 1,
        Station = 2,
        Materials = 3,
        StationLevel = 4,
        Chain = 5,
        Hunt = 6,
    }

    /// <summary>
    /// Slot numbers differ from GearGroup: OffHand is 5 here and 1 there, and Chest is 1 here and 3
    /// there.
    /// </summary>
    public enum GearUpgradeSlot : byte
    {
        Hands = 0,
        Chest = 1,
        Legs = 2,
        Helmet = 3,
        Shoulder = 4,
        OffHand = 5,
    }

    public enum GearUpgradeSourcing : byte
    {
        Unfit = 0,
        Offer = 1,
        Stocked = 2,
        NoStation = 3,
        StationLow = 4,
        Hunt = 5,
        Blocked = 6,
        Unknown = 7,
        Gather = 8,
    }

    /// <summary>
    /// Names shared with GearUpgradeOffer carry other numbers here. StationLevel is 4 there and 5
    /// here, and Materials is 3 there and 6 here, so a numeric cast between the two mismatches.
    /// </summary>
    public enum GearUpgradeState : byte
    {
        Ready = 0,
        Fetch = 1,
        MaxQuality = 2,
        NoRecipe = 3,
        NoStation = 4,
        StationLevel = 5,
        Materials = 6,
    }

    public enum GearUpgradeTarget : byte
    {
        Gear = 0,
        Weapon = 1,
        Armor = 2,
        Sword = 3,
        Axe = 4,
        Club = 5,
        Spear = 6,
        Knife = 7,
        Bow = 8,
        Crossbow = 9,
        Polearm = 10,
        Shield = 11,
        Helmet = 12,
        Chest = 13,
        Legs = 14,
        Cape = 15,
    }

    public enum GearUpgradeVerdict : byte
    {
        None = 0,
        Upgrade = 1,
        Fetch = 2,
        Propose = 3,
    }

    public enum GearUpgradeWhy : byte
    {
        Right = 0,
        Item = 1,
        Recipe = 2,
        Station = 3,
        Materials = 4,
        Journal = 5,
        Weight = 6,
        Unused = 7,
    }
}
