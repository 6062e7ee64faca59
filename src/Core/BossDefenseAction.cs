namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What the companion does about the next boss impact.</summary>
    public enum BossDefenseAction : byte
    {
        None,
        Wait,
        Roll,
        Leave,
        Block,
        Ignore
    }
}
