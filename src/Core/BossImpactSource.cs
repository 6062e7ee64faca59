namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where an attack's trigger time came from: not known, read from the animation clip,
    /// learned from earlier swings of the same attack, or taken at the wind-up.
    /// </summary>
    public enum BossImpactSource : byte
    {
        Unknown,
        Clip,
        Learned,
        Wrapup,
    }
}
