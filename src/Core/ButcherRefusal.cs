namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why a butcher order takes no animal; None when it proceeds.</summary>
    public enum ButcherRefusal
    {
        None,
        NotExplicit,
        NoKnife,
        NoneEligible,
        NoSurplus,
        KeepPair,
    }
}
