/*
 * Turns the raw text returned by the language module into a LanguageModuleResponse, or into a
 * LanguageRejection naming the first problem found. Checks run in a fixed order: size, JSON
 * syntax, the set of allowed keys, each field's type and value, the consistency between
 * clarification and intent, and finally a scan of the texts for completion claims. Range checks on
 * intent arguments beyond type and basic sanity are left to LanguageModuleValidator, which
 * consumes the parsed response.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class LanguageModuleResponseParser
    {
        /// <summary>
        /// The only top-level keys accepted; any other key fails the whole response.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            "v","request_id","reply","intent","needs_clarification","clarification","confidence"
        };
        private static readonly HashSet<string> IntentFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "kind","amount","resource","radius"
        };
        /// <summary>
        /// Case-insensitive list of keys that claim outcomes, identities, permissions or tool
        /// calls. These are rejected like unknown keys but reported with the ForgedField code so
        /// the two cases can be told apart.
        /// </summary>
        private static readonly HashSet<string> Forged = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "executed","done","completed","success","result","status","confirmed","approved","authorized","owner","commander",
            "nonce","task","task_id","world","world_id","npc","npc_id","player","player_id","tool_calls","function_call","tool",
            "code","script","rpc","command","console","exec","memory","inventory","hp","health","permission","permissions","grant",
            "role","system","admin","intents","actions"
        };

        /// <summary>
        /// On success, response is set and rejection is default. On failure, response is null and
        /// the rejection's Detail names the field, e.g. "intent_amount".
        /// </summary>
        public static bool TryParse(string raw, string expectedRequestId, out LanguageModuleResponse response, out LanguageRejection rejection)
        {
            response = null;
            rejection = default(LanguageRejection);
            if (string.IsNullOrWhiteSpace(raw)) { rejection = new LanguageRejection(LanguageRejectionCode.Empty, ""); return false; }
            // Both the character count and the UTF-8 byte count must stay within 4096, so Cyrillic
            // text hits the limit sooner: 3000 Cyrillic letters take 6000 bytes.
            if (raw.Length > 4096 || Encoding.UTF8.GetByteCount(raw) > 4096) { rejection = new LanguageRejection(LanguageRejectionCode.Oversize, "response"); return false; }
            LanguageJsonValue value; LanguageJsonError error; string detail;
            // Syntax errors are mapped through FromJson; a parse that reports success but yields
            // null is also rejected, with whatever code FromJson picks for the reported error.
            if (!LanguageJsonParser.TryParse(raw, 4096, 4, out value, out error, out detail, 128, 32) || value == null) { rejection = FromJson(error, detail); return false; }
            if (value.Kind != LanguageJsonKind.Object) { rejection = new LanguageRejection(LanguageRejectionCode.WrongType, "root"); return false; }
            foreach (KeyValuePair<string, LanguageJsonValue> member in value.Members)
            {
                // Keys are checked before any value, so an extra key is reported even when
                // required fields are also missing.
                if (!Known.Contains(member.Key)) { rejection = new LanguageRejection(Forged.Contains(member.Key) ? LanguageRejectionCode.ForgedField : LanguageRejectionCode.UnknownField, member.Key); return false; }
            }
            LanguageJsonValue item;
            if (!value.TryGetMember("v", out item)) return Missing("v", out rejection);
            // v must be a JSON integer equal to 1: 1.5 fails as WrongType, and 2 fails as
            // UnsupportedVersion.
            if (item.Kind!=LanguageJsonKind.Number || !item.IsInteger) { rejection = new LanguageRejection(LanguageRejectionCode.WrongType, "v"); return false; }
            if (item.Number != 1.0) { rejection = new LanguageRejection(LanguageRejectionCode.UnsupportedVersion, "v"); return false; }
            if (!value.TryGetMember("request_id", out item)) return Missing("request_id", out rejection);
            if (item.Kind!=LanguageJsonKind.String) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"request_id"); return false; }
            // A null or empty expected id never matches, so a caller that issued no id accepts no
            // response at all.
            if (!string.Equals(item.Text, expectedRequestId, StringComparison.Ordinal) || string.IsNullOrEmpty(expectedRequestId)) { rejection=new LanguageRejection(LanguageRejectionCode.RequestIdMismatch, ""); return false; }
            string requestId=item.Text;
            string reply; if (!value.TryGetMember("reply", out item)) return Missing("reply", out rejection);
            if (item.Kind!=LanguageJsonKind.String) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"reply"); return false; }
            // The reply is normalised with a 360-character limit and must not be empty afterwards;
            // the detail is "reply_empty" when the normaliser gave no reason, otherwise "reply_"
            // followed by its reason.
            if (!LanguageText.TryNormalizeIncoming(item.Text,360,out reply,out detail) || reply.Length==0) { rejection=new LanguageRejection(LanguageRejectionCode.BadText, reply.Length==0&&detail.Length==0?"reply_empty":"reply_"+detail); return false; }
            double confidence; if (!value.TryGetMember("confidence", out item)) return Missing("confidence", out rejection);
            if (item.Kind!=LanguageJsonKind.Number) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"confidence"); return false; }
            // Confidence must be a finite number from 0 to 1 inclusive; the validator later
            // applies its own thresholds to it.
            confidence=item.Number; if (double.IsNaN(confidence) || double.IsInfinity(confidence) || confidence<0.0 || confidence>1.0) { rejection=new LanguageRejection(LanguageRejectionCode.BadNumber,"confidence"); return false; }
            // Optional; a null value is treated the same as an absent key.
            bool clarifyFlag=false; if (value.TryGetMember("needs_clarification", out item) && item.Kind!=LanguageJsonKind.Null) { if(item.Kind!=LanguageJsonKind.Boolean){rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"needs_clarification");return false;} clarifyFlag=item.Boolean; }
            // Clarification text is limited to 200 characters and stays empty when absent or null.
            string clarification=""; if (value.TryGetMember("clarification", out item) && item.Kind!=LanguageJsonKind.Null) { if(item.Kind!=LanguageJsonKind.String){rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"clarification");return false;} if(!LanguageText.TryNormalizeIncoming(item.Text,200,out clarification,out detail)) { rejection=new LanguageRejection(LanguageRejectionCode.BadText,"clarification_"+detail);return false; } }
            bool hasIntent=false; bool hasAmount=false,hasRadius=false; string kind="", resource=""; int amount=0; double radius=0;
            // A null intent means no intent, which is how plain replies and clarifications arrive.
            if (value.TryGetMember("intent", out item) && item.Kind!=LanguageJsonKind.Null)
            {
                if (item.Kind!=LanguageJsonKind.Object) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"intent"); return false; }
                foreach (KeyValuePair<string, LanguageJsonValue> member in item.Members)
                {
                    if (!IntentFields.Contains(member.Key)) { rejection=new LanguageRejection(Forged.Contains(member.Key)?LanguageRejectionCode.ForgedField:LanguageRejectionCode.UnknownField,"intent_"+member.Key); return false; }
                }
                LanguageJsonValue v;
                if (!item.TryGetMember("kind", out v)) return Missing("intent_kind", out rejection);
                // Here the kind is only checked to be a short ASCII identifier; whether it names
                // an allowed intent is decided later through LanguageIntentPolicy.
                if (v.Kind!=LanguageJsonKind.String || !LanguageText.IsAsciiIdentifier(v.Text,1,24)) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"intent_kind"); return false; }
                kind=v.Text; hasIntent=true;
                // The amount must be an integer within plus or minus one million, which keeps the
                // int cast exact; the real range (1..10 or 1..20) is checked by the validator.
                if (item.TryGetMember("amount", out v) && v.Kind!=LanguageJsonKind.Null) { if(v.Kind!=LanguageJsonKind.Number || !v.IsInteger) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"intent_amount");return false;} if(v.Number<-1000000.0 || v.Number>1000000.0) { rejection=new LanguageRejection(LanguageRejectionCode.BadNumber,"intent_amount");return false;} amount=(int)v.Number; hasAmount=true; }
                if (item.TryGetMember("resource", out v) && v.Kind!=LanguageJsonKind.Null) { if(v.Kind!=LanguageJsonKind.String || !LanguageText.IsAsciiIdentifier(v.Text,1,24)) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"intent_resource");return false;} resource=v.Text; }
                // Any finite radius passes here, including 0 or negative values; the 12..64 range
                // is applied by the validator.
                if (item.TryGetMember("radius", out v) && v.Kind!=LanguageJsonKind.Null) { if(v.Kind!=LanguageJsonKind.Number) { rejection=new LanguageRejection(LanguageRejectionCode.WrongType,"intent_radius");return false;} if(double.IsNaN(v.Number) || double.IsInfinity(v.Number)) { rejection=new LanguageRejection(LanguageRejectionCode.BadNumber,"intent_radius");return false;} radius=v.Number; hasRadius=true; }
            }
            // The accepted combinations are: the flag with non-empty clarification and no intent,
            // or no flag and no clarification, with or without an intent.
            if (clarifyFlag && hasIntent) { rejection=new LanguageRejection(LanguageRejectionCode.Contradiction,"clarification_and_intent"); return false; }
            if (clarifyFlag && clarification.Length==0) { rejection=new LanguageRejection(LanguageRejectionCode.Contradiction,"clarification_missing"); return false; }
            if (!clarifyFlag && clarification.Length!=0) { rejection=new LanguageRejection(LanguageRejectionCode.Contradiction,"clarification_without_flag"); return false; }
            // Runs last, on texts that have already been normalised; an empty clarification is
            // scanned too.
            if (LanguageReplyGuard.ClaimsCompletion(reply) || LanguageReplyGuard.ClaimsCompletion(clarification)) { rejection=new LanguageRejection(LanguageRejectionCode.ReplyClaimsCompletion, ""); return false; }
            response=new LanguageModuleResponse(requestId, reply, clarifyFlag, clarification, confidence, hasIntent, kind, hasAmount, amount, resource, hasRadius, radius); return true;
        }
        private static bool Missing(string name, out LanguageRejection rejection) { rejection=new LanguageRejection(LanguageRejectionCode.MissingField,name); return false; }
        /// <summary>
        /// Each JSON error maps to the matching rejection code; any unmapped error falls back to
        /// MalformedJson.
        /// </summary>
        private static LanguageRejection FromJson(LanguageJsonError error,string detail)
        {
            switch(error){ case LanguageJsonError.Empty: return new LanguageRejection(LanguageRejectionCode.Empty, ""); case LanguageJsonError.Oversize: return new LanguageRejection(LanguageRejectionCode.Oversize,detail); case LanguageJsonError.Depth: return new LanguageRejection(LanguageRejectionCode.TooDeep,detail); case LanguageJsonError.TooLarge: return new LanguageRejection(LanguageRejectionCode.TooLarge,detail); case LanguageJsonError.DuplicateKey: return new LanguageRejection(LanguageRejectionCode.DuplicateField,detail); case LanguageJsonError.BadNumber: return new LanguageRejection(LanguageRejectionCode.BadNumber,detail); case LanguageJsonError.BadString: return new LanguageRejection(LanguageRejectionCode.BadText,detail); default: return new LanguageRejection(LanguageRejectionCode.MalformedJson,detail); }
        }
    }
}
