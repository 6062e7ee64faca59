/*
 * Chains every text catalog into one lazy sequence: the language probe first, then each group's
 * lines in the listed order. Reading a group's All field runs that class's static initialization
 * once enumeration passes the probe. Lines are not deduplicated.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CoreRootCatalog
    {
        public static IEnumerable<CoreLine> All()
        {
            yield return CoreText.LanguageProbe;
            // A catalog left out of this array is absent from the sequence, even though its own
            // All array exists.
            foreach (CoreLine[] group in new[] { DialogueReplyTexts.All, DialogueParserTexts.All,
                ExactGatherTexts.All, ChestRightTexts.All,
                GiveTexts.All, HuntTexts.All, HusbandryParserTexts.All, CompoundOrderTexts.All,
                ConversationTexts.All, ProgressionPlanTexts.All, CraftChainTexts.All, ChainTexts.All, PlannerTexts.All,
                SurveyTexts.All, SurveyPlanTexts.All, Altarex.Valheim.LivingCompanion.Core.Places.ObservedPlaceTexts.All, ExplorationReceiptTexts.All, CombatWhyTexts.All, RaidTexts.All,
                ForagingWeatherTexts.All, FollowWorkTexts.All, ForagingSearchTexts.All, SurvivalTexts.All,
                RestRefusalTexts.All, AutomaticFoodTexts.All, HandoverTexts.All, EconomyWorkTexts.All,
                ForagingFollowTaskTexts.All, ForageHarvestPlanTexts.All, SwimReachTexts.All, OreSourceTexts.All,
                NativeResourceTexts.All, BringMeParseTexts.All, BringMeTexts.All }) foreach (CoreLine line in group) yield return line;
        }
    }
}
