namespace LivingCompanion.Core
{
    /// <summary>Creature facts of the installed templates: health, strongest base attack and the damage types it deals.</summary>
    public sealed class DungeonRiskEnemy
    {
        public string Prefab { get; set; }
        public double Health { get; set; }
        public double MaximumBaseAttack { get; set; }
        public string[] AttackDamageTypes { get; set; } = new string[0];
    }
}
