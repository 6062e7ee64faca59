namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Steps of a silver dowsing run, in the order she normally takes them. Check is the default, so a
/// new run starts by checking the trip.
/// </summary>
public enum DowsingPhase : byte
{
    Check,
    Equip,
    Sweep,
    Halt,
    Probe,
    Approach,
    Listen,
    Mark,
    Dig,
    Mine,
    Collect,
    Haul,
    Deposit,
    Return,
    Done
}
