/*
 * Enumerates permission sections: Self, Routine, Campaign and Other; Self is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PermissionSection
    {
        Self,
        Routine,
        Campaign,
        Other
    }
}
