/*
 * Immutable outcome of judging a language-module response: a plain reply or clarification text, a
 * rejection with its code and detail, or a typed intent with its risk and the canonical phrase
 * that produced it. The private constructor means only the three factory methods below can build
 * one.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class LanguageDecision
    {
        public LanguageDecisionKind Kind { get; private set; }
        public string Reply { get; private set; }
        public DialogueIntent Intent { get; private set; }
        public LanguageIntentRisk Risk { get; private set; }
        public string TypedPhrase { get; private set; }
        public LanguageRejection Rejection { get; private set; }
        private LanguageDecision(LanguageDecisionKind kind,string reply,DialogueIntent intent,LanguageIntentRisk risk,string phrase,LanguageRejection rejection){Kind=kind;Reply=reply;Intent=intent;Risk=risk;TypedPhrase=phrase;Rejection=rejection;}
        /// <summary>
        /// Rejections carry an empty reply and risk Unlisted, so callers should read Kind before
        /// trusting the other properties.
        /// </summary>
        internal static LanguageDecision Rejected(LanguageRejectionCode code,string detail) { return new LanguageDecision(LanguageDecisionKind.Reject,"",default(DialogueIntent),LanguageIntentRisk.Unlisted,"",new LanguageRejection(code,detail)); }
        internal static LanguageDecision Text(LanguageDecisionKind kind,string text) { return new LanguageDecision(kind,text,default(DialogueIntent),LanguageIntentRisk.Unlisted,"",default(LanguageRejection)); }
        internal static LanguageDecision WithIntent(LanguageDecisionKind kind,string reply,DialogueIntent intent,LanguageIntentRisk risk,string phrase) { return new LanguageDecision(kind,reply,intent,risk,phrase,default(LanguageRejection)); }
    }
}
