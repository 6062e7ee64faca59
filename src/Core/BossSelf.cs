namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the companion is in a boss fight, read once a tick: where she stands, her health,
    /// stamina and armour, the state of her body and gear, her ammunition with the refills still
    /// owed to her, the food she carries and whether she may eat now, the attacks she has
    /// released, and the other threats and hazards around her.
    /// </summary>
    public struct BossSelf
    {
        public float X, Y, Z;
        public float HealthRatio;
        public float StaminaRatio;
        public float MaxHealth;
        public float Armor;
        public float WorstDurability;
        public bool Dead;
        public bool InWater;
        public bool Swimming;
        public bool Defending;
        public bool Encumbered;
        public bool HasMelee;
        public bool HasBow;
        public bool HasShield;
        public int Ammo;
        /// <summary>Arrows the ammunition floor will still give back.</summary>
        public int AmmoRefillLeft;
        public int FoodUnits;
        public bool CanEat;
        public bool AttackBusy;
        public int AttacksReleased;
        public int BossAttacksReleased;
        public string ShotNote;
        public int OtherThreats;
        public bool HazardNear;
        public float PoisonLeft;

        /// <summary>Shots she can still fire: the arrows carried and the refills owed.</summary>
        public int ShotBudget => System.Math.Max(0, Ammo) + System.Math.Max(0, AmmoRefillLeft);

        public bool Valid
        {
            get
            {
                // As for the hunter: a real place, ratios in range, a positive health pool.
                return Finite(X) && Finite(Y) && Finite(Z) && Finite(HealthRatio) && HealthRatio >= 0 &&
                    HealthRatio <= 1.05f && Finite(StaminaRatio) && StaminaRatio >= 0 && StaminaRatio <= 1.05f &&
                    Finite(MaxHealth) && MaxHealth > 0 && Finite(Armor) && Armor >= 0;
            }
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public CampaignPoint Point { get { return new CampaignPoint(X, Y, Z); } }
    }
}
