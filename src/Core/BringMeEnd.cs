namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How an errand ended; None while it still runs.</summary>
public enum BringMeEnd
{
    None,
    Delivered,
    KeptInPack,
    NothingTaken,
    NewOrder,
    CommanderGone,
    CommanderFar,
    Danger,
    TimedOut,
}
