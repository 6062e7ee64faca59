/*
 * Enumerates portal home asks: None at zero, or Declined.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalHomeAsk
    {
        None,
        Declined
    }
}
