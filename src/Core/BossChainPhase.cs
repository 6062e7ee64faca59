namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The phase of a boss chain.</summary>
public enum BossChainPhase
{
    Preparing,
    Boss,
    Returning,
    Between,
    Done,
    Stopped,
}
