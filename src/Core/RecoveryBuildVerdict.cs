namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Build verdicts for recovery, stored as a byte; None is the zero default.
    /// </summary>
    public enum RecoveryBuildVerdict : byte
    {
        None,
        Unsupported,
        Weather,
        Ready,
        NoRight,
        NoHammer,
        NoMaterials,
        NoSite,
        NoPieces,
        Dangerous
    }
}
