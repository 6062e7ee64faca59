namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ProgressionSourceStatus : byte
    {
        Unknown,
        Known,
        Exhausted
    }
}
