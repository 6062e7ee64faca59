namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One add a boss summoned, as the companion sees it: where it stands and how far, its health,
    /// whether it is in sight, dead, attacking, and whether it targets the companion.
    /// </summary>
    public struct BossSummonSighting
    {
        public int Id;
        public string Prefab;
        public float X;
        public float Y;
        public float Z;
        public float Distance;
        public float HealthRatio;
        public bool Visible;
        public bool Dead;
        public bool InAttack;
        public bool TargetsNpc;

        public CampaignPoint Point => new CampaignPoint(X, Y, Z);

        /// <summary>A real body at a known place and a real distance.</summary>
        public bool Valid => Id != 0 && Point.Known && !float.IsNaN(Distance) && Distance >= 0f;
    }
}
