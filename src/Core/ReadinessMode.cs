namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Two readiness modes, Start and Hold; Start is the default.
    /// </summary>
    public enum ReadinessMode
    {
        Start,
        Hold
    }
}
