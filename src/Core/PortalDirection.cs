/*
 * Enumerates portal directions; Level is zero and the default, then Enter and Exit.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalDirection
    {
        Level,
        Enter,
        Exit
    }
}
