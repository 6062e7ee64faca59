namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Stages of recovery by fire; Failed is the zero default.
    /// </summary>
    public enum RecoveryFireStage
    {
        Failed,
        Provisioning,
        Resting,
        Building,
        Seeking,
        Waiting,
        Done,
        Idle
    }
}
