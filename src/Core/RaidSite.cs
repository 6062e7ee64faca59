namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A known raid target: the location id, where it stands and how far it reaches. A radius of 0
    /// or less means unknown, and the raid policy's default is used.
    /// </summary>
    public struct RaidSite
    {
        public string Location;
        public CampaignPoint Point;
        public float Radius;
    }
}
