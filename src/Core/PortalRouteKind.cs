/*
 * Enumerates portal route kinds; Refused is zero, so a default route kind reads as Refused.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalRouteKind
    {
        Refused,
        Walk,
        ViaPortal
    }
}
