namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Actions of the recovery fire routine; None is the zero default.
    /// </summary>
    public enum RecoveryFireAction
    {
        None,
        Stand,
        Rest,
        Finish,
        Fail,
        DriveBuild,
        AskFire,
        DriveProvision,
        PlanBuild
    }
}
