namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    using System;
    using System.Linq;

    /// <summary>Small mutable preference aggregate addressed by topic and key.</summary>
    public sealed class LearningPreference
    {
        internal LearningPreference(LearningTopic topic, string key, int value, string reason, long ticks)
        {
            Topic = topic;
            Key = key;
            Value = value;
            Reason = reason;
            FirstTicks = LastTicks = ticks;
        }

        /// <summary>Gets the explicit bounded category.</summary>
        public LearningTopic Topic { get; }

        /// <summary>Gets the stable local identifier.</summary>
        public string Key { get; }

        /// <summary>Gets the integer preference value.</summary>
        public int Value { get; internal set; }

        /// <summary>Gets the bounded-choice sum, or the repeat count for independent preferences.</summary>
        public int Support { get; internal set; }

        /// <summary>Gets the bounded count of normal observations.</summary>
        public int Samples { get; internal set; }

        /// <summary>Gets stored confidence from 0 to 95 before decay.</summary>
        public int Confidence { get; internal set; }

        /// <summary>Gets the bounded human-readable reason.</summary>
        public string Reason { get; internal set; }

        /// <summary>Gets the evidence of the last admission.</summary>
        public LearningEvidence Evidence { get; internal set; }

        /// <summary>Gets whether an explicit correction has been preserved.</summary>
        public bool Corrected { get; internal set; }

        /// <summary>Gets the ticks of the first admission.</summary>
        public long FirstTicks { get; internal set; }

        /// <summary>Gets the ticks of the last admission.</summary>
        public long LastTicks { get; internal set; }

        internal LearningPreference Copy()
        {
            // A shallow copy is independent because every field is a value type or an immutable
            // string.
            return (LearningPreference)MemberwiseClone();
        }
    }

    /// <summary>Deterministic vocabulary and numeric rules for local learning.</summary>
    public static class LearningRules
    {
        /// <summary>Maximum stored preference rows.</summary>
        public const int MaximumPreferences = 64;
        /// <summary>Replay-id window kept durably.</summary>
        public const int MaximumReplayIds = 256;
        /// <summary>Maximum characters for external idempotency and stable keys.</summary>
        public const int MaximumKeyCharacters = 64;
        /// <summary>Maximum characters for retained provenance reason.</summary>
        public const int MaximumReasonCharacters = 192;
        /// <summary>Decay step; each step removes ten percent of stored confidence.</summary>
        public const long DecayStepTicks = 30L * System.TimeSpan.TicksPerMinute;
        /// <summary>The only minimum confidence at which a suggestion exists.</summary>
        public const int MinimumSuggestionConfidence = 30;
        /// <summary>Maximum bounded sample fields.</summary>
        public const int MaximumSamples = 1024;
        /// <summary>Maximum bounded choice support.</summary>
        public const int MaximumSupport = 32;

        /// <summary>Returns whether the topic is defined and non-zero.</summary>
        public static bool ValidTopic(LearningTopic topic)
        {
            // Zero is the default value and is never a valid topic. TryDecode uses that default as
            // its starting previous topic.
            return (byte)topic >= 1 && (byte)topic <= 4;
        }

        /// <summary>Returns whether ticks are inside the persistence range.</summary>
        public static bool ValidTime(long ticks)
        {
            // Zero is allowed here, while the journal types require ticks above zero.
            return ticks >= 0 && ticks <= DateTime.MaxValue.Ticks;
        }

        /// <summary>Returns whether a topic-specific stored value is valid.</summary>
        public static bool ValidValue(LearningTopic topic, int value)
        {
            switch (topic)
            {
                case LearningTopic.ResourceChoice:
                case LearningTopic.PlaceChoice:
                    return value >= -1 && value <= 1;
                case LearningTopic.RestMinute:
                    // A minute of the day: 0 to 24 × 60 − 1.
                    return value >= 0 && value <= 1439;
                case LearningTopic.FollowDistance:
                    return value >= 1 && value <= 50;
                default:
                    return false;
            }
        }

        /// <summary>Returns whether one normalized local identifier is valid.</summary>
        public static bool ValidKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length > MaximumKeyCharacters)
            {
                return false;
            }
            foreach (var character in key)
            {
                // ASCII only. Non-Latin letters are rejected even though char.IsLetter would
                // accept them.
                if ((character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9') || character == '_' || character == '-' || character == ':')
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        internal static bool Text(string text, int maximum)
        {
            // Rejects null, empty and whitespace-only text. Length counts UTF-16 units, so a
            // surrogate pair uses two of the limit.
            if (string.IsNullOrWhiteSpace(text) || text.Length > maximum)
            {
                return false;
            }
            for (var index = 0; index < text.Length; index++)
            {
                var character = text[index];
                // U+2028 and U+2029 are not reported by char.IsControl but still break lines, so
                // they are blocked separately.
                if (char.IsControl(character) || character == '\u2028' || character == '\u2029')
                {
                    return false;
                }
                if (char.IsHighSurrogate(character))
                {
                    // A high surrogate must be followed by a low one, and the pair is consumed
                    // together. Lone surrogates are rejected, so strict UTF-8 encoding cannot fail
                    // on accepted text.
                    if (++index >= text.Length || !char.IsLowSurrogate(text[index]))
                    {
                        return false;
                    }
                }
                else if (char.IsLowSurrogate(character))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Computes confidence decayed by ten percent per 30-minute step.</summary>
        public static int EffectiveConfidence(LearningPreference preference, long nowTicks)
        {
            // When now is earlier than the last admission, the result is 0, not full confidence.
            if (preference == null || !ValidTime(nowTicks) || nowTicks < preference.LastTicks)
            {
                return 0;
            }
            var elapsed = nowTicks >= preference.LastTicks ? nowTicks - preference.LastTicks : 0;
            // At most 10 steps, so everything reaches 0 after 5 hours. Example: 90 after 95
            // minutes is 3 steps, giving 90 × 70 / 100 = 63. A correction of 95 after 90 minutes
            // gives 66, because integer division truncates 66.5.
            var steps = Math.Min(10L, elapsed / DecayStepTicks);
            return preference.Confidence * (100 - (int)steps * 10) / 100;
        }

        internal static bool ValidPreference(LearningPreference p)
        {
            // Samples of at least 1 holds because a row is only stored after one admission.
            if (!ValidTopic(p.Topic) || !ValidKey(p.Key) || !ValidValue(p.Topic, p.Value) || p.Support < -MaximumSupport || p.Support > MaximumSupport || p.Samples < 1 || p.Samples > MaximumSamples || p.Confidence < 0 || p.Confidence > 95 || !Text(p.Reason, MaximumReasonCharacters) || !ValidTime(p.FirstTicks) || !ValidTime(p.LastTicks) || p.LastTicks < p.FirstTicks || !Enum.IsDefined(typeof(LearningEvidence), p.Evidence))
            {
                return false;
            }
            if (p.Corrected)
            {
                // This is exactly the shape the correction branch of Observe writes.
                if (p.Evidence != LearningEvidence.PlayerCorrection || p.Confidence != 95 || p.Samples != 1)
                {
                    return false;
                }
            }
            else if (p.Evidence == LearningEvidence.PlayerCorrection || p.Confidence > 90)
            {
                return false;
            }
            var bounded = p.Topic == LearningTopic.ResourceChoice || p.Topic == LearningTopic.PlaceChoice;
            if (!bounded)
            {
                if (p.Support < 1)
                {
                    return false;
                }
                if (p.Corrected)
                {
                    return p.Support == 1;
                }
                // Soft confidence must be recomputable from support, and support can never exceed
                // the number of samples.
                return p.Support <= p.Samples && p.Evidence == LearningEvidence.PlayerRequested && p.Confidence == Math.Min(90, p.Support * 15);
            }
            // A bounded value is always the sign of its support.
            if (p.Value != Math.Sign(p.Support))
            {
                return false;
            }
            if (p.Corrected)
            {
                return p.Support == p.Value;
            }
            return (p.Evidence == LearningEvidence.PlayerCancelled || p.Evidence == LearningEvidence.PlayerAccepted) && Math.Abs(p.Support) <= p.Samples && p.Confidence == Math.Min(90, Math.Abs(p.Support) * 15);
        }
    }
}
