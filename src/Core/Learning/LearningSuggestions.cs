namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    using System;

    /// <summary>Advisory only; owns no durable resource behavior.</summary>
    public sealed class LearningSuggestion
    {
        /// <summary>
        /// A snapshot taken at construction. ApplyControl compares these fields with the live row
        /// to detect later changes.
        /// </summary>
        internal LearningSuggestion(LearningPreference preference, LearningBook book, long nowTicks)
        {
            this.WorldUid = book.WorldUid;
            this.NpcId = book.NpcId;
            this.PlayerId = book.PlayerId;
            this.Topic = preference.Topic;
            this.Key = preference.Key;
            this.Value = preference.Value;
            this.Reason = preference.Reason;
            // Decay is applied at the nowTicks passed in. It is not updated afterwards.
            this.Confidence = LearningRules.EffectiveConfidence(preference, nowTicks);
            this.AgeTicks = nowTicks >= preference.LastTicks ? nowTicks - preference.LastTicks : 0;
            this.ObservedTicks = preference.LastTicks;
            this.Support = preference.Support;
            this.Samples = preference.Samples;
            this.Corrected = preference.Corrected;
        }

        /// <summary>Gets World UID.</summary>
        public long WorldUid { get; }

        /// <summary>Gets NPC identity.</summary>
        public string NpcId { get; }

        /// <summary>Gets player identity.</summary>
        public long PlayerId { get; }

        /// <summary>Gets bounded category.</summary>
        public LearningTopic Topic { get; }

        /// <summary>Gets stable key.</summary>
        public string Key { get; }

        /// <summary>Gets preference value.</summary>
        public int Value { get; }

        /// <summary>Gets bounded reason.</summary>
        public string Reason { get; }

        /// <summary>Gets decayed confidence.</summary>
        public int Confidence { get; }

        /// <summary>Gets elapsed ticks since update.</summary>
        public long AgeTicks { get; }

        /// <summary>Gets the last-admission ticks of the source preference.</summary>
        public long ObservedTicks { get; }

        /// <summary>Gets the normal-control compare-and-set support value.</summary>
        internal int Support { get; }

        /// <summary>Gets the normal-control compare-and-set sample count.</summary>
        internal int Samples { get; }

        /// <summary>Gets the normal-control compare-and-set correction flag.</summary>
        internal bool Corrected { get; }

        /// <summary>Always true; acceptance is caller-owned.</summary>
        public bool IsAdviceOnly => true;

        /// <summary>Always false; a suggestion grants no permission.</summary>
        public bool GrantsPermission => false;
    }

    /// <summary>Closed idempotent controls.</summary>
    public static class LearningParser
    {
        /// <summary>Parses normalized whole-message controls only.</summary>
        public static LearningControl Parse(string text)
        {
            // The 128-unit cap applies before trimming, so padding counts toward it.
            if (text == null || text.Length > 128)
            {
                return LearningControl.None;
            }
            // Trailing punctuation is stripped after trimming, then the text is trimmed again.
            // Example: "  Forget this?! " becomes "forget this". Inner commas stay, so both
            // spellings are listed.
            var value = text.Trim().TrimEnd('.', '?', '!').Trim().ToLowerInvariant();
            switch (value)
            {
                case "нет, не так":
                case "нет не так":
                case "no, not like that":
                case "no not like that":
                    return LearningControl.RejectSuggestion;
                case "забудь это":
                case "forget this":
                case "forget that":
                    return LearningControl.ForgetSuggestion;
                case "забудь мои предпочтения":
                case "forget my preferences":
                    return LearningControl.ForgetAll;
                // Only a whole-message match counts; a phrase inside longer text gives None.
                default:
                    return LearningControl.None;
            }
        }
    }
}
