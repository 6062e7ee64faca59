/*
 * Enumerates portal travel modes: None at zero, then Home, Goto and Cross.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalTravelMode
    {
        None,
        Home,
        Goto,
        Cross
    }
}
