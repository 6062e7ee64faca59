namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Activities a readiness check targets; None is the default value.
    /// </summary>
    public enum ReadinessActivity
    {
        None,
        Hunt,
        BossFight,
        Dungeon,
        MiningTrip,
        LongTravel,
        LocalWork
    }
}
