namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Raid categories by attacker group, with None as the zero default and Unknown as the last
    /// member.
    /// </summary>
    public enum RaidKind
    {
        None,
        Boars,
        Greydwarfs,
        Trolls,
        Skeletons,
        Blobs,
        Wolves,
        Surtlings,
        Draugr,
        Drakes,
        Fulings,
        Bats,
        Gjall,
        Seekers,
        Charred,
        Hildir,
        Unknown
    }
}
