namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How the raid takes on the chosen foe: none chosen, one already fighting her, or a pull.</summary>
    public enum RaidPickKind
    {
        None,
        Engaged,
        Pull,
    }
}
