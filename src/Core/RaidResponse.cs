namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Responses to a raid; Passive, the first member, is the default.
    /// </summary>
    public enum RaidResponse
    {
        Passive,
        Busy,
        Weak,
        HoldingPost,
        Defending,
        WithCommander,
        TooFar,
        NoRight,
        GoingHome
    }
}
