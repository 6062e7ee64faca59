/*
 * Declares byte-backed enums for gaps, piece kinds, refusals, slot kinds and wall styles. Each
 * defaults to its zero member, so an unset gap or refusal is None, an unset kind is Structure, an
 * unset slot is Wall and an unset style is Auto.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum BaseFortGap : byte
    {
        None,
        Water,
        Steep,
        Blocked,
        NoStation,
        NoGround,
        Rights,
        Passage
    }
    public enum BaseFortKind : byte
    {
        Structure,
        Door,
        Portal,
        Ward,
        Station,
        Bed,
        Fire,
        Container,
        Fortification,
        Other
    }
    public enum BaseFortRefusal : byte
    {
        None,
        InvalidInput,
        NoBase,
        BaseTooLarge,
        NoRights,
        UnknownPiece,
        NoStonecutter,
        NoGate,
        AlreadyWalled,
        TooManyGaps,
        NoWallLeft
    }
    public enum BaseFortSlotKind : byte
    {
        Wall,
        Gate,
        Covered,
        Gap
    }
    public enum BaseFortStyle : byte
    {
        Auto,
        StakeWall,
        SharpStakes,
        Stone
    }
}
