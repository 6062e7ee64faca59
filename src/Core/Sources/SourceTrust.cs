namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Trust in a source; Trusted is zero, so it is the default.
    /// </summary>
    public enum SourceTrust
    {
        Trusted,
        VerifyFirst,
        Untrusted
    }
}
