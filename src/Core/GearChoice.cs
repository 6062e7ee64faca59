/*
 * Declares an armor slot enum, a wear-reason enum and a piece struct. The piece's Slot field is an
 * int, so its type does not restrict it to ArmorSlot's values 0 to 3.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ArmorSlot : byte
    {
        Chest,
        Legs,
        Helmet,
        Shoulder
    }
    public enum ArmorWearReason : byte
    {
        Worn,
        NoDamage,
        NoArmorWorn,
        InvalidDamage,
        InvalidRoll,
        InvalidPiece,
        Duplicate,
        NotOwner,
        Deferred
    }
    public struct ArmorChoicePiece
    {
        public int Id;
        public int Slot;
        public float Armor;
        public bool Equipped;
    }
}
