namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How a silver dowsing run ended. Running is the default: a new run has not ended.</summary>
public enum DowsingOutcome : byte
{
    Running,
    Delivered,
    NotFound,
    Refused,
    Interrupted,
    Timeout,
    TooDeep
}
