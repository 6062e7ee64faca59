namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A creature that comes with a boss: its prefab and health, how much blunt hurts it, its
    /// hardest hit, and its poison burst (the area attack with the most poison) with the burst's reach.
    /// </summary>
    public sealed class BossEscortKind
    {
        public string Prefab = "";
        public float Health;
        public float BluntFactor = 1f;
        public float HardestHit;
        public float BurstPoison;
        public float BurstReach;
    }
}
