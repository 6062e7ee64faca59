/*
 * Holds the value types that a companion dialogue passes around: a parsed intent, parse and
 * execution outcomes, an access check for who may give orders, a snapshot of report texts, and a
 * builder for the capability sentence. DialogueAccess decides both whether a command is allowed
 * and which localized reason to show. DialogueSnapshot supplies a localized placeholder for any
 * report field that was never set. DialogueCommandPolicy marks which intent kinds are plain
 * controls. Player-facing text comes from CoreText lookups keyed by DialogueReplyTexts.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Intent fields default to zero, empty text and no target, so an intent with only a kind is
    /// valid. ExplicitAmount lets a stated amount be told apart from the default zero.
    /// </summary>
    public readonly struct DialogueIntent
    {
        public DialogueIntentKind Kind { get; }
        public int Amount { get; }
        public string Resource { get; }
        public TargetGatherRequest TargetGather { get; }
        public float Radius { get; }
        public bool ExplicitAmount { get; }

        public DialogueIntent(DialogueIntentKind kind, int amount = 0, string resource = "", TargetGatherRequest targetGather = null, float radius = 0f, bool explicitAmount = false)
        {
            Kind = kind;
            Amount = amount;
            Resource = resource;
            TargetGather = targetGather;
            Radius = radius;
            ExplicitAmount = explicitAmount;
        }
    }

    public static class DialogueCommandPolicy
    {
        // Only the pure controls count as safe
        public static bool IsSafeControl(DialogueIntentKind kind)
        {
            // Stay, Retreat, SurveyStop, CookingCancel and CookingStatus return true. Every other
            // kind returns false.
            switch (kind)
            {
                case DialogueIntentKind.Stay:
                case DialogueIntentKind.Retreat:
                case DialogueIntentKind.SurveyStop:
                case DialogueIntentKind.CookingCancel:
                    return true;
                default:
                    return kind == DialogueIntentKind.CookingStatus;
            }
        }
    }

    /// <summary>
    /// A rejected parse carries the default intent, so Intent is meaningful only when Success is
    /// true.
    /// </summary>
    public readonly struct DialogueParseResult
    {
        public bool Success { get; }
        public DialogueIntent Intent { get; }
        public string Message { get; }
        /// <summary>
        /// A successful parse always carries an empty message.
        /// </summary>
        public static DialogueParseResult Parsed(DialogueIntent value) { return new DialogueParseResult(true, value, ""); }
        public static DialogueParseResult Rejected(string message) { return new DialogueParseResult(false, default, message); }
        private DialogueParseResult(bool success, DialogueIntent intent, string message) { Success = success; Intent = intent; Message = message; }
    }

    public readonly struct DialogueExecutionResult
    {
        public bool Success { get; }
        public string Message { get; }
        public static DialogueExecutionResult Accepted(string message) { return new DialogueExecutionResult(true, message); }
        public static DialogueExecutionResult Rejected(string message) { return new DialogueExecutionResult(false, message); }
        /// <summary>
        /// A null message is stored as empty, so Message is never null.
        /// </summary>
        private DialogueExecutionResult(bool success, string message) { Success = success; Message = message ?? ""; }
    }

    public readonly struct DialogueAccess
    {
        public bool Allowed { get; }
        public string Reason { get; }
        /// <summary>
        /// Access needs all of these: a nonzero commander that matches the observed player,
        /// ownership, the same world, clear sight, a living player, a valid state, and a finite
        /// distance from 0 to 3.
        /// </summary>
        public DialogueAccess(long commander, long observedPlayer, bool owner, bool sameWorld, float distance, bool clearSight, bool alive, bool validState)
        {
            Allowed = commander != 0L && commander == observedPlayer && owner && sameWorld && clearSight && alive && validState && !float.IsNaN(distance) && !float.IsInfinity(distance) && distance >= 0f && distance <= 3f;
            // Reason comes from the first failing check in this fixed order: state, life, owner or
            // world, commander, sight. If none of those fail, the distance text is chosen. So
            // Reason holds the distance text even when access is allowed, and it is meaningful
            // only when Allowed is false. Example: a dead player who is also not the commander
            // gets the dead text.
            Reason = !validState ? CoreText.Text(DialogueReplyTexts.AccessState)
                   : !alive ? CoreText.Text(DialogueReplyTexts.AccessDead)
                   : !owner || !sameWorld ? CoreText.Text(DialogueReplyTexts.AccessNotRunHere)
                   : commander == 0L || commander != observedPlayer ? CoreText.Text(DialogueReplyTexts.AccessNotCommander)
                   : !clearSight ? CoreText.Text(DialogueReplyTexts.AccessSight)
                   : CoreText.Text(DialogueReplyTexts.AccessDistance);
        }
    }

    /// <summary>
    /// Each text property falls back to a localized placeholder while its backing field is null.
    /// Assigning null restores the placeholder, while an empty string is kept as given. The
    /// placeholder is looked up again on every read.
    /// </summary>
    public sealed class DialogueSnapshot
    {
        public string Status { get { return status ?? CoreText.Text(DialogueReplyTexts.NoStatus); } set { status = value; } } string status;
        /// <summary>
        /// Unlike the other placeholders, this one carries a trailing space, and the language-note
        /// placeholder below carries a leading one.
        /// </summary>
        public string StopReason { get { return stopReason ?? CoreText.Text(DialogueReplyTexts.NoStopReason) + " "; } set { stopReason = value; } } string stopReason;
        public string Needs { get { return needs ?? CoreText.Text(DialogueReplyTexts.NoNeeds); } set { needs = value; } } string needs;
        public string Capabilities { get { return capabilities ?? CoreText.Text(DialogueReplyTexts.NoCapabilities); } set { capabilities = value; } } string capabilities;
        public string Memory { get { return memory ?? CoreText.Text(DialogueReplyTexts.NoMemory); } set { memory = value; } } string memory;
        public string Personality { get { return personality ?? CoreText.Text(DialogueReplyTexts.NoPersonality); } set { personality = value; } } string personality;
        public string LanguageNote { get { return languageNote ?? " " + CoreText.Text(DialogueReplyTexts.LocalRulesNote); } set { languageNote = value; } } string languageNote;
        public string Visited { get { return visited ?? CoreText.Text(DialogueReplyTexts.NoVisited); } set { visited = value; } } string visited;
        public string Dangers { get { return dangers ?? CoreText.Text(DialogueReplyTexts.NoDangers); } set { dangers = value; } } string dangers;
        public string Resources { get { return resources ?? CoreText.Text(DialogueReplyTexts.NoResources); } set { resources = value; } } string resources;
        public string Survey { get { return survey ?? CoreText.Text(DialogueReplyTexts.NoSurvey); } set { survey = value; } } string survey;
        public string Routine { get { return routine ?? CoreText.Text(DialogueReplyTexts.NoRoutine); } set { routine = value; } } string routine;
        public string Repair { get { return repair ?? CoreText.Text(DialogueReplyTexts.NoRepair); } set { repair = value; } } string repair;
        public string Haul { get { return haul ?? CoreText.Text(DialogueReplyTexts.NoHaul); } set { haul = value; } } string haul;
        public string Smelt { get { return smelt ?? CoreText.Text(DialogueReplyTexts.NoSmelt); } set { smelt = value; } } string smelt;
        public string Farm { get { return farm ?? CoreText.Text(DialogueReplyTexts.NoFarm); } set { farm = value; } } string farm;
        public string Gear { get { return gear ?? CoreText.Text(DialogueReplyTexts.NoGear); } set { gear = value; } } string gear;
        public string Stance { get { return stance ?? CoreText.Text(DialogueReplyTexts.NoStance); } set { stance = value; } } string stance;
        public string Sneak { get { return sneak ?? CoreText.Text(DialogueReplyTexts.NoSneak); } set { sneak = value; } } string sneak;
        public string GoalLoop { get { return goalLoop ?? CoreText.Text(DialogueReplyTexts.NoGoalLoop); } set { goalLoop = value; } } string goalLoop;
        public string Knowledge { get { return knowledge ?? CoreText.Text(DialogueReplyTexts.NoKnowledge); } set { knowledge = value; } } string knowledge;
        public string Campaign { get { return campaign ?? CoreText.Text(DialogueReplyTexts.NoCampaign); } set { campaign = value; } } string campaign;
        public string CampaignPlan { get { return campaignPlan ?? CoreText.Text(DialogueReplyTexts.NoCampaignPlan); } set { campaignPlan = value; } } string campaignPlan;
        public string MapMarkers { get { return mapMarkers ?? CoreText.Text(DialogueReplyTexts.NoMapMarkers); } set { mapMarkers = value; } } string mapMarkers;
        public string GatherLimits { get { return gatherLimits ?? CoreText.Text(DialogueReplyTexts.NoGatherLimits); } set { gatherLimits = value; } } string gatherLimits;
        public string Storage { get { return storage ?? CoreText.Text(DialogueReplyTexts.NoStorage); } set { storage = value; } } string storage;
        public string Camp { get { return camp ?? CoreText.Text(DialogueReplyTexts.NoCamp); } set { camp = value; } } string camp;
        public string Charcoal { get { return charcoal ?? CoreText.Text(DialogueReplyTexts.NoCharcoal); } set { charcoal = value; } } string charcoal;
        /// <summary>
        /// Death and Talk have no placeholder and start as empty strings.
        /// </summary>
        public string Death { get; set; } = "";
        public string Talk { get; set; } = "";
    }

    public static class DialogueCapabilities
    {
        public static string Describe(bool canControlNow, bool canInteractNow, bool inventoryJournalHeld, string observedBlockReason, string supportedPotential)
        {
            // Readiness needs both control and interaction, with the inventory journal not held.
            // Without readiness, control alone still allows stopping; without control, only
            // reporting is offered.
            bool ready = canControlNow && canInteractNow && !inventoryJournalHeld;
            string text = CoreText.Text(ready ? DialogueReplyTexts.CanAcceptOrder : canControlNow ? DialogueReplyTexts.CanStopOnly : DialogueReplyTexts.CanReportOnly);
            // When not ready, exactly one of the two branches adds a reason: the observed reason
            // if it has visible text, otherwise the unknown-reason line.
            if (!ready && !string.IsNullOrWhiteSpace(observedBlockReason))
            {
                text += $" {CoreText.Format(DialogueReplyTexts.CapabilityReason, observedBlockReason)}";
            }

            // Conditional readiness says only what is unknown; the blocked path gets no fake reason
            if (!ready && string.IsNullOrWhiteSpace(observedBlockReason))
            {
                text += $" {CoreText.Text(DialogueReplyTexts.CapabilityReasonUnknown)}";
            }
            // A blank potential is replaced by the no-abilities text, so the abilities sentence
            // always has content.
            string potential = string.IsNullOrWhiteSpace(supportedPotential) ? CoreText.Text(DialogueReplyTexts.NoAbilities) : supportedPotential;
            return $"{text} {CoreText.Format(DialogueReplyTexts.CapabilityAbilities, potential)}";
        }
    }
}
