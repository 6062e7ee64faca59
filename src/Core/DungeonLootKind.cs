namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where a find comes from. The low two bits go into DungeonExpedition.LootKey, so the three
    /// kinds other than Mine keep distinct values below 4.
    /// </summary>
    public enum DungeonLootKind : byte
    {
        Ground,
        Pickable,
        Container,
        Mine
    }
}
