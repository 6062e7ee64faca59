namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What to do about an obstacle in the way: the rung of the ladder chosen (walk round, jump,
    /// break, blocked...), why, what protects the obstacle, and why a jump was not taken. Detail
    /// carries the way or terrain outcome (as a byte) when Reason is WayRefused or TerrainRefused.
    /// </summary>
    public struct ObstacleDecision
    {
        public ObstacleRung Rung;
        public ObstacleReason Reason;
        public ObstacleProtection Protection;
        public ObstacleReason JumpWhy;
        public byte Detail;

        public override string ToString() =>
            "rung=" + Rung + "; reason=" + Reason + "; protection=" + Protection + "; jump=" + JumpWhy;
    }
}
