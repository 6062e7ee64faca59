namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why the camp before a boss was skipped; None when it was not.</summary>
public enum BossCampSkip
{
    None,
    Disabled,
    NoRight,
    NoWorld,
    NoSite,
    NoKit,
    Refused,
    Cancelled,
    Timeout,
    RestFailed,
}
