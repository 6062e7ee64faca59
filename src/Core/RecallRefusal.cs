namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Reasons a recall can be refused; None has value zero and is the default.
    /// </summary>
    public enum RecallRefusal
    {
        None,
        Off,
        Dead,
        Commander,
        Combat,
        Danger,
        Swimming,
        Ship,
        Interior,
        Overweight,
        TooShort,
        Cooldown,
        NoLanding,
        NotLoaded
    }
}
