namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum KbFingerprintResult
    {
        NoBase,
        CarriedOver,
        VersionMismatch,
        MvidMismatch,
        HashMismatch,
        Match,
        WeakMatch
    }
}
