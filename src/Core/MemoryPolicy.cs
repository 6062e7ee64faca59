namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The durable reason a fact may be stored.
    /// </summary>
    public enum MemorySource : int
    {
        /// <summary>
        /// The numbers are explicit. Adding a member must not shift the existing values.
        /// </summary>
        DirectObservation = 0,
        VerifiedGameResult = 1,
        PlayerReport = 2,
        PlayerMap = 3,
    }

    /// <summary>
    /// StateObserved is 0, so a zeroed category reads as a plain observation.
    /// </summary>
    public enum MemoryCategory : int
    {
        StateObserved = 0,
        PlaceVisited = 1,
        ResourceObserved = 2,
        DangerObserved = 3,
        RouteFailure = 4,
        TaskAccepted = 5,
        WorkConfirmed = 6,
        SocialEvent = 7,
        PlayerPreference = 8,
        Prohibition = 9,
        /// <summary>A fact held with doubt; the dialogue's fact list leaves these out.</summary>
        Uncertainty = 10,
    }

    public enum MemoryGameEvent : int
    {
        ItemReceived = 0,
        AllyProtected = 1,
        CommandAccepted = 2,
        WorkCompleted = 3,
        RouteBlocked = 4,
    }

    public enum MemoryEventAdmission : int
    {
        /// <summary>
        /// Added is 0, so a zeroed admission reads as added.
        /// </summary>
        Added = 0,
        AlreadyRecorded = 1,
        Rejected = 2,
    }
}
