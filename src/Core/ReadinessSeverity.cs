namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Severity levels with values 0 to 3, None to Mandatory.
    /// </summary>
    public enum ReadinessSeverity
    {
        None,
        Comfort,
        Useful,
        Mandatory
    }
}
