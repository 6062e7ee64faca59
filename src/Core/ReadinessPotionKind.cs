namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Potion kinds for readiness; Health is first and the default.
    /// </summary>
    public enum ReadinessPotionKind
    {
        Health,
        Stamina,
        Other
    }
}
