/*
 * Declares storage enums: the transfer direction, item categories with fixed byte values, and a
 * confidence scale ordered Unknown < Stale < Fresh.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Values start at 1, so default(StorageDirection) is 0 and matches neither member.
    /// </summary>
    public enum StorageDirection : byte
    {
        Deposit = 1,
        Take = 2,
    }

    public enum StorageCategory : byte
    {
        Other = 0,
        Food = 1,
        Ore = 2,
        Metal = 3,
        Wood = 4,
        Stone = 5,
        Tool = 6,
        Weapon = 7,
        Armor = 8,
        Ammo = 9,
        Trophy = 10,
    }

    public enum StorageConfidence : byte
    {
        Unknown = 0,
        Stale = 1,
        Fresh = 2,
    }
}
