/*
 * Byte-backed verdict on setting a home, with Ok at 0 and four refusal values after it.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HomeSetVerdict : byte
    {
        Ok = 0,

        InvalidPlace = 1,

        Interior = 2,

        Water = 3,

        Ship = 4,
    }
}
