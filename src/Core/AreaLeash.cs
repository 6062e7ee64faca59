/*
 * Declares an answer struct holding a leash kind, an X/Z point and three clearance values, plus
 * the kind enum. The enum's zero member, Free, is its default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct AreaLeashAnswer
    {
        public AreaLeashKind Kind;
        public float X;
        public float Z;
        public float SelfClearance;
        public float TargetClearance;
        public float Required;
    }
    public enum AreaLeashKind : byte
    {
        Free,
        Clamped,
        Hold
    }
}
