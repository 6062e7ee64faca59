/*
 * Byte-sized verdict on a camp site; Accepted is zero, so a default verdict reads Accepted.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampSiteVerdict : byte
    {
        Accepted,
        TooClose,
        Dangerous,
        Avoided,
        NoGround,
        NotBuildable,
        Water,
        Blocked,
        UnderTree,
        Steep
    }
}
