namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Strike kinds for raids; Any, the first member, is the default.
    /// </summary>
    public enum RaidStrike
    {
        Any,
        Fire,
        Pierce,
        Blunt,
        Ranged
    }
}
