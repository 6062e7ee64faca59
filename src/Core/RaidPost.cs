namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where the companion's order puts her when a raid comes: the post she defends from.</summary>
    public enum RaidPost : byte
    {
        Follow,
        Stay,
        Guard,
        Retreat,
        Work
    }
}
