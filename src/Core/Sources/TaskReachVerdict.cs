namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Whether a gathering task may go to the best source.</summary>
    public enum TaskReachVerdict : byte
    {
        NoSource = 0,
        Go,
        Unsafe,
        TooFar
    }
}
