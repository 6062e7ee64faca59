namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the companion may do about one door in her way.</summary>
    public enum DoorVerdict
    {
        /// <summary>Zero: no door, and the reading of an unset verdict.</summary>
        NoDoor,
        /// <summary>The door can be opened now.</summary>
        Open,
        /// <summary>Not interactable yet; ask again shortly.</summary>
        Wait,
        AlreadyOpen,
        NotADoor,
        /// <summary>Only a player may work this door.</summary>
        PlayerOnly,
        NeedsKey,
        KeyWouldBeConsumed,
        WardDenies,
        WardUnknown,
        Refused,
        /// <summary>Opened too many times in the recent window.</summary>
        TooOften,
    }
}
