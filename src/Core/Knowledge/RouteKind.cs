namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    /// <summary>How one acquisition route obtains an item.</summary>
    public enum RouteKind : byte
    {
        Craft,
        Convert,
        Build,
        Harvest,
        Pickable,
        CreatureDrop,
        BossDrop,
        LocationLoot,
        LocationPickup,
        Trade,
        Fishing,
    }
}
