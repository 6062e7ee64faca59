namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Readiness verdicts; Go is first, so a default decision reads Go.
    /// </summary>
    public enum ReadinessDecisionKind
    {
        Go,
        NeedPlayer,
        Wait,
        Act,
        Blocked
    }
}
