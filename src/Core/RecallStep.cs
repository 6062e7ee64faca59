namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Result of one recall step; Abort is first, so it is the default.
    /// </summary>
    public enum RecallStep
    {
        Abort,
        Go,
        Waiting
    }
}
