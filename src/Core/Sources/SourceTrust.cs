namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>How far a remembered source can be believed without looking again.</summary>
    public enum SourceTrust : byte
    {
        Untrusted = 0,
        VerifyFirst,
        Trusted
    }
}
