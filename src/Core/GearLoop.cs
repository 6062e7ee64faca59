/*
 * Declares the gear vocabulary: step kinds, slot groups, item kinds, a list of reasons, armour set
 * fit and the situation being judged. All six enums are byte-backed and start at zero, and a
 * zeroed field reads Equip, Hands, Other, BestMelee, None or Safe.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum GearStepKind : byte
    {
        /// <summary>Equip the item.</summary>
        Equip = 0,

        /// <summary>Put the current item back before equipping the next one.</summary>
        Unequip = 1,
    }

    public enum GearGroup : byte
    {
        Hands = 0,
        OffHand = 1,
        Ammo = 2,
        Chest = 3,
        Legs = 4,
        Helmet = 5,
        Shoulder = 6,
        /// <summary>
        /// MainHand is another name for Hands at value 0, and Enum.ToString on that value may print
        /// either name.
        /// </summary>
        MainHand = Hands,
    }

    /// <summary>
    /// Chest, Legs, Helmet and Shoulder sit at 5 to 8 here but at 3 to 6 in GearGroup, so a numeric
    /// cast lands on a different member; for example, GearKind.Chest (5) casts to GearGroup.Helmet.
    /// </summary>
    public enum GearKind : byte
    {
        Other = 0,
        OneHanded = 1,
        TwoHanded = 2,
        Bow = 3,
        Shield = 4,
        Chest = 5,
        Legs = 6,
        Helmet = 7,
        Shoulder = 8,
        Tool = 9,
        Ammo = 10,
    }

    public enum GearReason : byte
    {
        BestMelee = 0,
        BestMeleeShield = 1,
        ShieldBlocks = 2,
        TwoHandedBeatsShield = 3,
        RangedShooter = 4,
        RangedNoApproach = 5,
        RangedDistance = 6,
        RangedOnly = 7,
        EnemyClose = 8,
        NoAmmoSwitch = 9,
        WeaponBroken = 10,
        WeaponUnusable = 11,
        ToolToWeapon = 12,
        BetterWeapon = 13,
        AmmoBest = 14,
        AmmoOut = 15,
        BetterArmor = 16,
        ArmorEmptySlot = 17,
        ArmorBroken = 18,
        ShieldBroken = 19,
        ReadyAfterCombat = 20,
        Ordered = 21,
        Keep = 22,
        HoldBusy = 23,
        HoldInterval = 24,
        HoldSmallGain = 25,
        HoldWorkTool = 26,
        HoldOverload = 27,
        NoGear = 28,
        NoWeapon = 29,
        StanceRanged = 30,
        StanceMelee = 31,
        ResistanceBetter = 32,
        WorkToolFine = 33,
        RangedKeepRange = 34,
        MeleeFight = 35,
        RangedBlindZone = 36,
        ArmorResist = 37,
        ArmorSet = 38,
    }

    public enum GearSetFit : byte
    {
        None = 0,
        Generic = 1,
        Sneak = 2,
        Ranged = 3,
    }

    public enum GearSituation : byte
    {
        Safe = 0,
        Combat = 1,
        Work = 2,
        Idle = 3,
    }
}
