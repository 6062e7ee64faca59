/*
 * Enumerates permission values; On is zero, so a default value reads as On.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PermissionValue
    {
        On,
        Off,
        Unknown,
        Forbidden,
        Default,
        Unavailable
    }
}
