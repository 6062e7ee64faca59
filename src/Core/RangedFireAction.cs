namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Actions of ranged fire; NotSupported is first and so the default.
    /// </summary>
    public enum RangedFireAction
    {
        NotSupported,
        SwitchToMelee,
        OutOfAmmo,
        Hold,
        NoLineOfSight,
        BackOff,
        Rest,
        Release,
        Draw
    }
}
