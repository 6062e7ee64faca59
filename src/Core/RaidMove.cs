namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where the companion moves during a raid; None is the default.
    /// </summary>
    public enum RaidMove
    {
        None,
        GoToAttacker,
        GoHome,
        Hold
    }
}
