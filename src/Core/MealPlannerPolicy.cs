namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The outcome shown to the player. Disabled is reserved for an explicitly
    /// closed kill-switch.
    /// </summary>
    public enum MealPlannerStatus : int
    {
        /// <summary>
        /// Disabled is 0, so an unset status reads as Disabled. Set every other outcome explicitly.
        /// </summary>
        Disabled = 0,
        NotAuthorized = 1,
        UnknownFacts = 2,
        InvalidInput = 3,
        NoUsableFood = 4,
        Shortfall = 5,
        Ready = 6,
    }

    public enum MealPlannerGoal : int
    {
        /// <summary>
        /// Balanced is 0, so a zeroed goal is balanced.
        /// </summary>
        Balanced = 0,
        Travel = 1,
        Work = 2,
        Combat = 3,
        Magic = 4,
    }

    public enum MealPlannerChoiceKind : int
    {
        KeepActive = 0,
        RefreshAllowed = 1,
        TripAdvice = 2,
    }
}
