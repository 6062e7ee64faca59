namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What to do at a door the commander went through and the companion cannot.</summary>
    public enum DoorWaitAction
    {
        None,
        OpenIt,
        Wait,
        Retry,
        Refuse,
    }
}
