namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the companion does when her tool breaks (ToolFetchRules.OnBroken).</summary>
    public enum BrokenToolStep : byte
    {
        FarPause,
        Repair,
        TakeReplacement,
        NothingNearHome
    }
}
