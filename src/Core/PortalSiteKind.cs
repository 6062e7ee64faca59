namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where a portal site is sought: around the companion (Here), or by the base's
    /// portals, under a roof where one is found (Hub).</summary>
    public enum PortalSiteKind
    {
        Here,
        Hub
    }
}
