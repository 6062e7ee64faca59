namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The gear, skills and vitals a matchup is evaluated with. Items are prefab names looked up in
    /// the catalog; an empty or unknown name is an empty slot. Skills run 0..100, stamina drains
    /// and modifiers are the game's per-action numbers.
    /// </summary>
    public sealed class AtlasLoadout
    {
        public string Weapon = "";
        public int WeaponQuality = 1;
        public float WeaponSkill = 20f;
        public string Shield = "";
        public int ShieldQuality = 1;
        public float BlockingSkill = 20f;

        public string Helmet = "";
        public string Chest = "";
        public string Legs = "";
        public string Shoulder = "";
        public int ArmourQuality = 1;

        public int WorldLevel;
        public int PlayersNearby = 1;

        public float MaxHealth = 100f;
        public float MaxStamina = 100f;
        public float StaggerFactor = 0.4f;
        public float BlockStaminaDrain = 10f;
        public float PerfectBlockStaminaDrain;
        public float EquipBlockStaminaModifier;
        public float EquipAttackStaminaModifier;
        public float EquipDodgeStaminaModifier;
        public float DodgeStaminaUsage = 10f;
        public float DodgeSkill = 20f;

        /// <summary>
        /// Wears the named armour set at the given quality: helmet, chest, legs and cape. An
        /// unknown set, or a catalog without it, leaves the armour slots as they were.
        /// </summary>
        public AtlasLoadout WithSet(AtlasCatalog catalog, string setName, int quality)
        {
            AtlasArmorSet set = catalog?.ArmorSet(setName);
            if (set == null) return this;
            Helmet = set.Helmet ?? "";
            Chest = set.Chest ?? "";
            Legs = set.Legs ?? "";
            Shoulder = set.Cape ?? "";
            ArmourQuality = quality < 1 ? 1 : quality;
            return this;
        }
    }
}
