/*
 * Enumerates portal pairing: None at zero, then Confirmed or Inferred.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalPairing
    {
        None,
        Confirmed,
        Inferred
    }
}
