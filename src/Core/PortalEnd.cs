/*
 * Enumerates portal ends: None at zero, then Field and Home.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalEnd
    {
        None,
        Field,
        Home
    }
}
