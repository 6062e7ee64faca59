namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why the stone-pile errand ended early. None, the default, means it has not failed.</summary>
public enum PileFail : byte
{
    None,
    NewOrder,
    Threat,
    Time,
    NoSpot,
    Stand
}
