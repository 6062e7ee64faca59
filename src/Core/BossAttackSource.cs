namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What an impact time was read from; None leaves nothing to date the impact from.</summary>
    public enum BossAttackSource : byte
    {
        None,
        ClipRead,
        TimingTable
    }
}
