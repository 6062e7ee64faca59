namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One boss as the companion sees it: where it stands and how far, its level and health,
    /// whether it is in sight, dead, swimming or attacking (with which item and animation), and
    /// whom it targets.
    /// </summary>
    public struct BossSighting
    {
        public int Id;
        public string Prefab;
        public int Level;
        public float X, Y, Z;
        public float Distance;
        public float HealthRatio;
        public float MaxHealth;
        public bool Visible;
        public bool Dead;
        public bool InAttack;
        public bool TargetsNpc;
        public bool TargetsCommander;
        public string AttackItem;
        public string AttackAnimation;
        public bool Swimming;

        public CampaignPoint Point => new CampaignPoint(X, Y, Z);

        /// <summary>A real body at a known place and a real distance.</summary>
        public bool Valid => Id != 0 && !string.IsNullOrEmpty(Prefab) && Point.Known
            && !float.IsNaN(Distance) && Distance >= 0f;
    }
}
