/*
 * Enumerates portal crossing resolutions; AfterExit is zero and therefore the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalCrossingResolution
    {
        AfterExit,
        Failed,
        Wait
    }
}
