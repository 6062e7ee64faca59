namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where threat data for readiness came from; Knowledge is the default.
    /// </summary>
    public enum ReadinessThreatSource
    {
        Knowledge,
        Observed,
        Default
    }
}
