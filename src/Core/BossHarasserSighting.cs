namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One creature harassing the companion in a flying boss's fight: where it is and how far, its
    /// health, whether it is in sight, attacking, and targeting the companion.
    /// </summary>
    public struct BossHarasserSighting
    {
        public int Id;
        public float X, Y, Z;
        public float Distance;
        public float HealthRatio;
        public bool Visible;
        public bool InAttack;
        public bool TargetsNpc;
    }
}
