namespace LivingCompanion.Core
{
    /// <summary>What the companion carries into a dungeon, as the entry gate checks it.</summary>
    public sealed class DungeonRiskOptions
    {
        public bool Enabled { get; set; }
        public bool HasUsableWeapon { get; set; }
        public bool HasFood { get; set; }
        public bool HasLight { get; set; }
        public bool HasExitPlan { get; set; }
        /// <summary>Prefab names of the items carried.</summary>
        public string[] InventoryItems { get; set; } = new string[0];
        /// <summary>Damage types the companion resists ("poison", "fire", "frost").</summary>
        public string[] ConfirmedProtection { get; set; } = new string[0];
    }
}
