namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the sensor saw at one point of a site: ground the companion can stand on, or not.</summary>
    public enum DungeonCellKind : byte
    {
        Walkable,
        Blocked
    }
}
