namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Where the companion moves in a boss fight; None stays.</summary>
public enum BossMove
{
    None,
    TowardBoss,
    CloseIn,
    PressIn,
    AwayFromBoss,
    AwayFromSummons,
    OutOfCloud,
    ToBlindZone,
    ToDryGround,
    ToCamp,
    ToRestFire,
    TowardAltar,
    TowardCommander,
    YieldToCommander,
}
