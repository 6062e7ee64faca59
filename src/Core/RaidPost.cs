namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum RaidPost
    {
        Follow,
        Stay,
        Guard,
        Retreat,
        Work
    }
}
