namespace Altarex.Valheim.LivingCompanion.Core
{
    // Base persistence rules shared by the runtime and the file-backed tests. The ledger asks the
    // world for a legal place; these rules decide which legal place is the home and what a spoken
    // question should explain.
    public static class CampaignBaseRules
    {
        // Spoken pointers for "base here".
        public static readonly string[] SpokenRussian =
        {
            "база здесь", "назначь базу здесь", "это наша база"
        };

        public static readonly string[] SpokenEnglish =
        {
            "set base here", "this is our base", "make this our base"
        };

        // A base the owner named wins over the companion's own anchor.
        public static CampaignPoint Effective(CampaignPoint home, CampaignPoint own, out bool isHome)
        {
            // An unknown home falls back to the companion's anchor, even when that anchor is
            // unknown too. isHome says which of the two was returned.
            isHome = home.Known;
            return home.Known ? home : own;
        }

        public static CampaignBaseRefusal DefaultRefusal(
            bool finite, bool inInterior, bool noBuildLocation,
            bool threatNear, bool inWater)
        {
            // The checks run in a fixed order and the first failure wins. A spot that is both
            // interior and threatened reports Interior.
            if (!finite) return CampaignBaseRefusal.NotFinite;
            if (inInterior) return CampaignBaseRefusal.Interior;
            if (noBuildLocation) return CampaignBaseRefusal.NoBuild;
            if (threatNear) return CampaignBaseRefusal.Threat;
            if (inWater) return CampaignBaseRefusal.Water;
            return CampaignBaseRefusal.None;
        }

        // Stable resource ids.
        public static string ReasonKey(CampaignBaseRefusal refusal)
        {
            // NotFinite and None have no key of their own and share the generic one.
            switch (refusal)
            {
                case CampaignBaseRefusal.Interior: return "campaign.base.why.interior";
                case CampaignBaseRefusal.NoBuild: return "campaign.base.why.nobuild";
                case CampaignBaseRefusal.Threat: return "campaign.base.why.threat";
                case CampaignBaseRefusal.Water: return "campaign.base.why.water";
                default: return "campaign.base.why.other";
            }
        }
    }
}
