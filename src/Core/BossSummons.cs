namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a boss brings to its fight: the creatures it summons or that escort it.</summary>
    public static class BossSummons
    {
        /// <summary>
        /// A creature of the boss faction that is not itself a boss is one of the boss's summons
        /// (or escorts); it is fought as part of the boss fight, not as an enemy of its own.
        /// </summary>
        public static bool IsSummon(bool isBoss, bool bossFaction) => bossFaction && !isBoss;
    }
}
