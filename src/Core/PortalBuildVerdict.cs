namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalBuildVerdict
    {
        Decline,
        Gather,
        Build
    }
}
