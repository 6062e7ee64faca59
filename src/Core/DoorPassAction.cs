namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the body does this tick of a door passage.</summary>
    public enum DoorPassAction
    {
        None,
        Approach,
        RequestOpen,
        Steer,
        RequestClose,
    }
}
