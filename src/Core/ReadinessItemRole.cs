namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Roles an item fills in readiness checks; Weapon is the default, and Loot comes after Other.
    /// </summary>
    public enum ReadinessItemRole
    {
        Weapon,
        Bow,
        Arrow,
        Chest,
        Legs,
        Helmet,
        Cape,
        Shield,
        Food,
        HealthPotion,
        StaminaPotion,
        Material,
        Other,
        Loot
    }
}
