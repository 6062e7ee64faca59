namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The companion's own timings the defence scheduler plans against: how long a roll takes to
    /// start and how long it keeps her invulnerable, how fast she moves and how long a move takes
    /// to start, and how soon her body is free of its own swing.
    /// </summary>
    public struct BossDefenseTiming
    {
        public float RollLatency;
        public float Invulnerable;
        public float MoveSpeed;
        public float MoveLatency;
        public float BodyReadyIn;
    }
}
