namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Which boss-fight drink a prefab is. It reads the drink through the combat supply rules, so a
    /// mead and its stronger grades share one kind; anything that is no resist drink counts as a
    /// health drink and grants no resist status.
    /// </summary>
    public static class BossMeadRules
    {
        public static BossMeadKind KindOf(string prefab)
        {
            switch (CombatSupplyRules.KindOf(prefab))
            {
                case SupplyKind.PoisonResist: return BossMeadKind.PoisonResist;
                case SupplyKind.FrostResist: return BossMeadKind.FrostResist;
                case SupplyKind.FireResist: return BossMeadKind.FireResist;
                default: return BossMeadKind.Health;
            }
        }
    }
}
