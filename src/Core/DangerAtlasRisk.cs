/*
 * Byte-sized danger risk; Unknown is zero, followed by Avoid and Caution.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum DangerAtlasRisk : byte
    {
        Unknown,
        Avoid,
        Caution
    }
}
