/*
 * Turns one chat message into a reply string. The access check comes first: if it fails, the
 * access object's reason is returned and the text is never parsed. Text the parser rejects gets a
 * small-talk answer, or else the parser's own message. Question intents are answered straight from
 * the prepared DialogueSnapshot, with no side effects. Every other intent kind goes through the
 * optional canMutateNow gate and the dispatch callback, and the execution result is turned back
 * into text.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class DialogueReplies
    {
        public static string Respond(
            string text,
            DialogueAccess access,
            DialogueSnapshot facts,
            Func<DialogueIntent, DialogueExecutionResult> dispatch,
            Func<bool> canMutateNow = null)
        {
            // Access is checked before parsing, so a closed channel never reaches the parser, the
            // small-talk matcher or dispatch; the reply is whatever reason the access object
            // carries.
            if (!access.Allowed)
            {
                return access.Reason;
            }

            DialogueParseResult parsed = RussianDialogueParser.Parse(text);
            // FaceSmallTalk.Reply is tried only when parsing fails; when it returns null because
            // the phrase is not small talk, the ?? falls back to the parser's message.
            if (!parsed.Success)
            {
                // Короткое разговорное устройство отвечается само чувством, даже без модели речи.
                return FaceSmallTalk.Reply(text) ?? parsed.Message;
            }

            switch (parsed.Intent.Kind)
            {
                case DialogueIntentKind.Status:
                    // A Status intent asked as a question gets facts.Talk if that text is
                    // non-blank; otherwise, and for any status intent that is not a question,
                    // facts.Status is wrapped in StatusNow, e.g. "Right now: {status}".
                    return CompanionQuestionParser.IsAsk(parsed.Intent)
                        && !string.IsNullOrWhiteSpace(facts.Talk)
                        ? facts.Talk
                        : CoreText.Format(DialogueReplyTexts.StatusNow, facts.Status);
                case DialogueIntentKind.WhyStopped:
                    return facts.StopReason;
                case DialogueIntentKind.Needs:
                    return facts.Needs;
                case DialogueIntentKind.Capabilities:
                    // The language note is appended with no separator, so any space or line break
                    // between the two parts must already be inside the strings.
                    return facts.Capabilities + facts.LanguageNote;
                case DialogueIntentKind.Memory:
                    return facts.Memory;
                case DialogueIntentKind.Personality:
                    return facts.Personality;
                case DialogueIntentKind.MapVisited:
                    return facts.Visited;
                case DialogueIntentKind.MapDanger:
                    return facts.Dangers;
                case DialogueIntentKind.MapResources:
                    return facts.Resources;
                case DialogueIntentKind.DeathWhere:
                case DialogueIntentKind.DeathWhat:
                case DialogueIntentKind.DeathWhy:
                    // The three death intents share one answer; a null, empty or whitespace-only
                    // Death field gives the NoDeathRecord line instead of a blank reply.
                    return string.IsNullOrWhiteSpace(facts.Death)
                        ? CoreText.Text(DialogueReplyTexts.NoDeathRecord)
                        : facts.Death;
                case DialogueIntentKind.SurveyReport:
                    return facts.Survey;
                case DialogueIntentKind.RoutineStatus:
                    return facts.Routine;
                case DialogueIntentKind.RepairStatus:
                    return facts.Repair;
                case DialogueIntentKind.HaulStatus:
                    return facts.Haul;
                case DialogueIntentKind.SmeltStatus:
                    return facts.Smelt;
                case DialogueIntentKind.FarmStatus:
                    return facts.Farm;
                case DialogueIntentKind.GearStatus:
                    return facts.Gear;
                case DialogueIntentKind.StanceStatus:
                    return facts.Stance;
                case DialogueIntentKind.SneakStatus:
                    return facts.Sneak;
                case DialogueIntentKind.GoalLoopStatus:
                    return facts.GoalLoop;
                case DialogueIntentKind.KnowledgeAsk:
                    return facts.Knowledge;
                case DialogueIntentKind.CampaignStatus:
                    return facts.Campaign;
                case DialogueIntentKind.CampaignPlan:
                    return facts.CampaignPlan;
                case DialogueIntentKind.MapMarkerStatus:
                    return facts.MapMarkers;
                case DialogueIntentKind.GatherLimitAsk:
                    return facts.GatherLimits;
                case DialogueIntentKind.StorageWhere:
                case DialogueIntentKind.StorageStatus:
                case DialogueIntentKind.StorageTripAdvice:
                    return facts.Storage;
                case DialogueIntentKind.CampStatus:
                    return facts.Camp;
                case DialogueIntentKind.CharcoalStatus:
                    return facts.Charcoal;
                // Any intent kind without its own case above is treated as a state-changing
                // command, so a new query kind must get a case here or it will reach dispatch.
                default:
                    // The gate is optional: a null delegate skips it. When present, it is called
                    // once per command, before the dispatch null check, so an unavailable state
                    // wins over a missing executor.
                    if (canMutateNow != null && !canMutateNow())
                    {
                        return CoreText.Text(DialogueReplyTexts.MutationUnavailable);
                    }

                    if (dispatch == null)
                    {
                        return CoreText.Text(DialogueReplyTexts.NoExecutor);
                    }

                    // dispatch is called at most once per message and only after both gates pass.
                    DialogueExecutionResult execution = dispatch(parsed.Intent);
                    // A non-blank execution message is returned as it is; a blank one is replaced
                    // by a generic accepted or rejected line chosen by Success.
                    return string.IsNullOrWhiteSpace(execution.Message)
                        ? CoreText.Text(execution.Success
                            ? DialogueReplyTexts.CommandAccepted
                            : DialogueReplyTexts.CommandRejected)
                        : execution.Message;
            }
        }
    }
}
