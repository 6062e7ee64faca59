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

        /// <summary>
        /// A drink's grade from its prefab name: Major 3, Medium and Lingering 2, Minor or an
        /// ungraded drink 1, no name 0.
        /// </summary>
        public static int Strength(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return 0;
            if (prefab.IndexOf("Major", System.StringComparison.OrdinalIgnoreCase) >= 0) return 3;
            if (prefab.IndexOf("Medium", System.StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.IndexOf("Lingering", System.StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            return 1;
        }

        /// <summary>
        /// The rank a drink is picked by, higher first: the strongest first when strongFirst, else
        /// the weakest first so the strong ones are kept for the fight.
        /// </summary>
        public static int Preference(string prefab, bool strongFirst)
            => strongFirst ? Strength(prefab) : -Strength(prefab);
    }
}
