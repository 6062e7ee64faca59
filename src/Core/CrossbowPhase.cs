namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Where the companion's crossbow reload stands. Idle, the default, is unloaded and not loading.</summary>
    public enum CrossbowPhase : byte
    {
        Idle,
        Loading,
        Loaded
    }
}
