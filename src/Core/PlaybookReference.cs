namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The gear the bad-matchup reference is evaluated with, named once so the runtime and the sample run cannot
    /// disagree about it: one armour set and one shield per tier, clamped to the known tiers.
    /// </summary>
    public static class PlaybookReference
    {
        public static string SetOf(int tier) => Sets[Clamp(tier)];
        public static string ShieldOf(int tier) => Shields[Clamp(tier)];

        /// <summary>
        /// Sets.Length bounds both arrays, so Shields must be at least as long. A negative tier
        /// gives 0; anything past the end gives the last tier.
        /// </summary>
        private static int Clamp(int tier) => System.Math.Max(0, System.Math.Min(Sets.Length - 1, tier));

        public static AtlasLoadout Loadout(AtlasCatalog catalog, int tier)
        {
            // The shield goes in first and the armour set is applied on top.
            var l = new AtlasLoadout { Shield = ShieldOf(tier) };
            l.WithSet(catalog, SetOf(tier), 1);
            return l;
        }

        private static readonly string[] Sets = { "Leather", "Bronze", "Iron", "Wolf", "Padded", "Carapace", "Flametal", "DeepNorthHeavy" };
        private static readonly string[] Shields = { "ShieldWood", "ShieldBronzeBuckler", "ShieldIronBuckler", "ShieldSilver", "ShieldBlackmetal", "ShieldCarapace", "ShieldFlametal", "ShieldGold" };
    }
}
