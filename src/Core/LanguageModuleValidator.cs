/*
 * Decides what to do with a parsed language-module response: answer, ask for clarification,
 * reject, or propose a typed intent for immediate execution or player confirmation. An intent
 * passes only if its kind is in LanguageIntentPolicy, its risk is allowed, its confidence is high
 * enough and its arguments fit the rule's shape. Those arguments are then rendered into a Russian
 * command phrase and run through RussianDialogueParser, so the resulting intent is the one that
 * parser produces, not one built from the raw fields.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class LanguageModuleValidator
    {
        public static LanguageDecision Decide(LanguageModuleResponse response)
        {
            if (response == null) return LanguageDecision.Rejected(LanguageRejectionCode.Empty,"response");
            // Without an intent, the clarification text is used when the flag is set; otherwise
            // the reply text is used.
            if (!response.HasIntent) return response.NeedsClarification ? LanguageDecision.Text(LanguageDecisionKind.Clarify,response.Clarification) : LanguageDecision.Text(LanguageDecisionKind.Reply,response.Reply);
            LanguageIntentRule rule; if(!LanguageIntentPolicy.TryGetRule(response.IntentKind,out rule)) return LanguageDecision.Rejected(LanguageRejectionCode.NotWhitelisted,response.IntentKind);
            if(rule.Risk==LanguageIntentRisk.Forbidden || rule.Risk==LanguageIntentRisk.Unlisted) return LanguageDecision.Rejected(LanguageRejectionCode.ForbiddenIntent,rule.Name);
            // Any intent below 0.35 confidence is refused outright, whatever its risk tier.
            if(double.IsNaN(response.Confidence) || response.Confidence<0.35) return LanguageDecision.Rejected(LanguageRejectionCode.LowConfidence,rule.Name);
            string phrase; LanguageRejection rejection;
            if(!TryBuildPhrase(rule,response,out phrase,out rejection)) return LanguageDecision.Rejected(rejection.Code,rejection.Detail);
            DialogueParseResult parsed=RussianDialogueParser.Parse(phrase);
            // The parser must both succeed and agree on the kind, so a phrase it reads as a
            // different intent is refused.
            if(!parsed.Success || parsed.Intent.Kind!=rule.Kind) return LanguageDecision.Rejected(LanguageRejectionCode.BadArgument,"typed_parser_refused");
            // Example: confidence 0.8 on a Task executes at once, while 0.5 on the same Task asks
            // the player first. Queries always return Query, and Confirm-tier rules always ask
            // regardless of confidence.
            bool confident = response.Confidence>=0.75;
            switch(rule.Risk)
            {
                case LanguageIntentRisk.Query: return LanguageDecision.WithIntent(LanguageDecisionKind.Query,response.Reply,parsed.Intent,rule.Risk,phrase);
                case LanguageIntentRisk.SafeControl:
                case LanguageIntentRisk.Task:
                    return LanguageDecision.WithIntent(confident?LanguageDecisionKind.Execute:LanguageDecisionKind.Confirm,response.Reply,parsed.Intent,rule.Risk,phrase);
                default: return LanguageDecision.WithIntent(LanguageDecisionKind.Confirm,response.Reply,parsed.Intent,rule.Risk,phrase);
            }
        }
        private static bool TryBuildPhrase(LanguageIntentRule rule,LanguageModuleResponse response,out string phrase,out LanguageRejection rejection)
        {
            phrase=""; rejection=default(LanguageRejection);
            // Argument-free rules reject any amount, non-empty resource or radius, and use their
            // canonical phrase unchanged.
            if(rule.Shape==LanguageIntentShape.None)
            {
                if(response.HasAmount || response.Resource.Length!=0 || response.HasRadius) { rejection=new LanguageRejection(LanguageRejectionCode.UnexpectedArgument,rule.Name); return false; }
                phrase=rule.CanonicalPhrase; return true;
            }
            if(!response.HasAmount) { rejection=new LanguageRejection(LanguageRejectionCode.BadArgument,rule.Name+"_amount_missing"); return false; }
            // Crafting allows 1..10 items; harvesting and target gathering allow 1..20.
            int maxAmount=rule.Shape==LanguageIntentShape.Craft?10:20;
            if(response.Amount<1 || response.Amount>maxAmount) { rejection=new LanguageRejection(LanguageRejectionCode.BadArgument,rule.Name+"_amount_range"); return false; }
            string noun=Noun(rule.Shape,response.Resource);
            if(noun.Length==0) { rejection=new LanguageRejection(LanguageRejectionCode.BadArgument,rule.Name+"_resource"); return false; }
            string amount=response.Amount.ToString(CultureInfo.InvariantCulture);
            if(rule.Shape==LanguageIntentShape.Craft)
            {
                if(response.HasRadius) { rejection=new LanguageRejection(LanguageRejectionCode.UnexpectedArgument,rule.Name+"_radius"); return false; }
                phrase=rule.CanonicalPhrase+" "+amount+" "+noun; return true;
            }
            // A radius of 0 counts as absent. For Harvest with amount 5, resource Wood and radius
            // 20, the phrase is "добудь 5 дерева в радиусе 20 м"; a radius of 12.5 would render as
            // "12.5".
            string radius=""; if(response.HasRadius && response.Radius!=0.0)
            {
                // The radius must lie between 12 and 64 with at most one decimal place; the 1e-09
                // tolerance lets values like 12.3 pass despite binary rounding.
                if(double.IsNaN(response.Radius) || double.IsInfinity(response.Radius) || response.Radius<12.0 || response.Radius>64.0 || Math.Abs(response.Radius*10.0-Math.Round(response.Radius*10.0))>1e-09) { rejection=new LanguageRejection(LanguageRejectionCode.BadArgument,rule.Name+"_radius_range"); return false; }
                radius=" в радиусе "+(response.Radius==Math.Floor(response.Radius)?((int)response.Radius).ToString(CultureInfo.InvariantCulture):response.Radius.ToString("0.0",CultureInfo.InvariantCulture))+" м";
            }
            phrase=rule.CanonicalPhrase+" "+amount+" "+noun+radius; return true;
        }
        /// <summary>
        /// Maps the module's resource names, per shape, to the Russian noun forms the phrase
        /// grammar expects; an unknown name gives an empty string, which the caller rejects.
        /// </summary>
        private static string Noun(LanguageIntentShape shape,string resource)
        {
            if(shape==LanguageIntentShape.Harvest) { if(resource=="Wood") return "дерева"; if(resource=="CopperOre") return "меди"; if(resource=="IronScrap") return "железного лома"; return ""; }
            if(shape==LanguageIntentShape.TargetGather) { if(resource=="Raspberry") return "малины"; if(resource=="Stone") return "камня"; if(resource=="Flint") return "кремня"; if(resource=="Wood") return "дерева"; if(resource=="Ooze") return "слизи"; if(resource=="Dandelion") return "одуванчиков"; return ""; }
            if(shape==LanguageIntentShape.Craft) { if(resource=="Hammer") return "молот"; if(resource=="Club") return "дубину"; if(resource=="AxeStone") return "каменный топор"; return ""; }
            return "";
        }
    }
}
