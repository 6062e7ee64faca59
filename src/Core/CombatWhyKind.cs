namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Which combat decision a "why" record explains. None, the default, is an empty record that
    /// produces no line.
    /// </summary>
    public enum CombatWhyKind : byte
    {
        None,
        Dodge,
        Step,
        Block,
        Parry,
        Accept,
        Retreat,
        Counter,
        Decline,
        Flank,
        GiveUp,
        RouteBlocked,
        StructureAttackerUnwinnable
    }
}
