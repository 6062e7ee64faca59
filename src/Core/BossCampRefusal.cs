namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why the camp before a boss is refused; None when it is not.</summary>
public enum BossCampRefusal
{
    None,
    Busy,
    NoRight,
    NoSite,
    NoKit,
    Other,
}
