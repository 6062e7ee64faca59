namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Why an errand to fetch an item is refused before it starts; None lets it run.</summary>
public enum BringMeRefusal
{
    None,
    Off,
    NoCommander,
    Danger,
    TooFar,
    Busy,
    NotReady,
    UnknownItem,
    HowMany,
    NoChests,
    NotInChests,
    NoRoom,
}
