namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Status of one readiness step; Failed is first and so the default.
    /// </summary>
    public enum ReadinessStepStatus
    {
        Failed,
        Running,
        Done,
        Interrupted,
        Working
    }
}
