namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Remedies a readiness gap can call for; None is the zero default.
    /// </summary>
    public enum ReadinessRemedy
    {
        None,
        Ask,
        Obtain,
        Eat,
        WaitDaylight,
        WaitWeather,
        Rest,
        Repair,
        Deposit
    }
}
