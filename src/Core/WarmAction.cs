namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Действие согрева или просушки, выбранное WarmRules.Plan. None означает, что греться и
    /// сохнуть не нужно или некуда идти.
    /// </summary>
    public enum WarmAction : byte
    {
        /// <summary>
        /// None is also the default value; SitSeatTexts.Key maps it to an empty string.
        /// </summary>
        None,
        WarmStanding,
        WarmSeated,
        DryStanding,
        DrySeated,
        SeekFire,
        SeekRoof,
    }
}
