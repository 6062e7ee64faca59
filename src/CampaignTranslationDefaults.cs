/*
 * Registers the default Russian and English texts for the campaign, boss-chain, boss-chain
 * preparation and exploration keys in the companion localization, one RegisterDefaults call per
 * row.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CampaignTranslationDefaults
    {
        internal static void Register()
        {
            foreach (CampaignTexts.Entry row in CampaignTexts.All)
            {
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
            }

            foreach (CampaignTexts.Entry row in CampaignBossChainTexts.All)
            {
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
            }

            foreach (CampaignTexts.Entry row in CampaignBossChainPrepTexts.All)
            {
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
            }

            // Exploration rows come from a method call and have a different entry type, but they
            // carry the same Key, Ru and En fields.
            foreach (FindLocationTexts.Entry row in ExploreTexts.All())
            {
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
            }
        }
    }
}
