/*
 * Byte-sized result of loading stored camp state; Ok is zero, so a default status reads Ok.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampLoadStatus : byte
    {
        Ok,
        Missing,
        Corrupt,
        Unsupported,
        Foreign
    }
}
