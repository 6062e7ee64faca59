namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The kind of thing a dungeon step asks the body to do.</summary>
    public enum DungeonCommandKind
    {
        Hold,
        Walk,
        Cross,
        Interact,
        OpenContainer,
        Pickup,
        Mine,
    }
}
