namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>The answer of a source query as a whole.</summary>
    public enum SourceVerdict : byte
    {
        Unknown = 0,
        Usable,
        VerifyFirst,
        NoneUsable
    }
}
