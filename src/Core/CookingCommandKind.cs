/*
 * Byte-sized cooking command; Status is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingCommandKind : byte
    {
        Status,
        Cancel,
        Start,
        Cook
    }
}
