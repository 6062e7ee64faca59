namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum KbPartKind
    {
        Resource,
        CreatureSpawner,
        SpawnArea,
        OfferingBowl,
        Door,
        Pickable,
        PickableItem,
        Container,
        LootSpawner,
        Trader,
        ItemStand
    }
}
