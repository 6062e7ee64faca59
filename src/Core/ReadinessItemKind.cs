namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Equipment kinds for readiness; OneHanded is first and default, Other is last.
    /// </summary>
    public enum ReadinessItemKind
    {
        OneHanded,
        TwoHanded,
        Bow,
        Ammo,
        Chest,
        Legs,
        Helmet,
        Shoulder,
        Shield,
        Consumable,
        Other
    }
}
