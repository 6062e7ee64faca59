namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>
    /// The line the panel shows for an exploration trip. Waiting is zero, the default.
    /// </summary>
    public enum ExplorationStatusCode
    {
        Waiting,
        Walking,
        Exploring = Walking,
        Relocating,
        Returning,
        Paused,
        Blocked,
        Done,
    }
}
