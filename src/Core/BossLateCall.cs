namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A late boss rule's call for one tick: the step to take and how far (for a sidestep the
    /// ring radius to hold), whether to run, whether the attack permit is kept, how long before
    /// the same call may come again, and why. None asks for nothing.
    /// </summary>
    public struct BossLateCall
    {
        public BossLateStepKind Step;
        public float Distance;
        public float Radius;
        public bool Run;
        public bool KeepPermit;
        public float Rearm;
        public string Why;

        public static BossLateCall None => default;

        public bool Known => Step != BossLateStepKind.None;
    }
}
