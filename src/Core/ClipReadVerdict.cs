namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How far a boss attack's trigger time read from its animation clip can be trusted: taken as
    /// read, waiting for more samples, calibrated against the clip's measured rate, or unreliable.
    /// </summary>
    public enum ClipReadVerdict
    {
        Trusted,
        Pending,
        Calibrated,
        Unreliable,
    }
}
