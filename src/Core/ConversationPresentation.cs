/*
 * Holds the text shown in a companion conversation: the companion's display name, a one-line
 * status context, a bounded history of player and companion lines, and the quick replies offered
 * for a category. Every incoming string passes through DisplayText, which replaces control
 * characters and broken surrogates, trims it and cuts it to a length limit with a marker, so
 * stored text is always single-line and bounded. Add keeps at most MaximumUtterances entries by
 * dropping the oldest. Quick replies are rebuilt from CoreText on every request and filtered by
 * whether the prompt parses as a command and whether the caller may control or interact.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One immutable line of history; WasShortened is true when DisplayText cut the text and
    /// appended ShortenedMarker.
    /// </summary>
    public sealed class ConversationUtterance
    {
        public ConversationSpeaker Speaker { get; }
        public string Text { get; }
        public bool WasShortened { get; }

        /// <summary>
        /// Only built inside the assembly, from Add, with text that has already been cleaned and
        /// bounded.
        /// </summary>
        internal ConversationUtterance(ConversationSpeaker speaker, string text, bool shortened)
        {
            Speaker = speaker;
            Text = text;
            WasShortened = shortened;
        }
    }

    /// <summary>
    /// A canned prompt the player can send; IsAction marks prompts that GetQuickReplies runs
    /// through the dialogue parser and the control policy before offering them.
    /// </summary>
    public sealed class ConversationQuickReply
    {
        public string Label { get; }
        public string Prompt { get; }
        public ConversationQuickReplyCategory Category { get; }
        public bool IsAction { get; }

        internal ConversationQuickReply(string label, string prompt,
            ConversationQuickReplyCategory category, bool action = false)
        {
            Label = label;
            Prompt = prompt;
            Category = category;
            IsAction = action;
        }
    }

    public sealed class ConversationPresentation
    {
        /// <summary>
        /// The history cap: once 16 lines are held, each new line evicts the oldest.
        /// </summary>
        public const int MaximumUtterances = 16;
        /// <summary>
        /// Upper bound on stored utterance length, ShortenedMarker included when text is cut.
        /// </summary>
        public const int MaximumUtteranceCharacters = 384;
        public const int MaximumInputCharacters = 241;
        public static string ShortenedMarker => CoreText.Text(ConversationTexts.Shortened);
        private static ConversationQuickReply Reply(CoreLine label, CoreLine prompt,
            ConversationQuickReplyCategory category, bool action = false)
        {
            return new ConversationQuickReply(CoreText.Text(label), CoreText.Text(prompt), category, action);
        }

        /// <summary>
        /// Returns a new array on every call, so labels and prompts are read from CoreText at the
        /// time of the request; order here is the order GetQuickReplies keeps within a category.
        /// </summary>
        private static ConversationQuickReply[] Replies()
        {
            return new[]
            {
                Reply(ConversationTexts.QrDoingLabel, ConversationTexts.QrDoingPrompt, ConversationQuickReplyCategory.State),
                Reply(ConversationTexts.QrStoppedLabel, ConversationTexts.QrStoppedPrompt, ConversationQuickReplyCategory.State),
                Reply(ConversationTexts.QrAbleLabel, ConversationTexts.QrAblePrompt, ConversationQuickReplyCategory.State),
                Reply(ConversationTexts.QrNeedLabel, ConversationTexts.QrNeedPrompt, ConversationQuickReplyCategory.Needs),
                Reply(ConversationTexts.QrRememberLabel, ConversationTexts.QrRememberPrompt, ConversationQuickReplyCategory.Memory),
                Reply(ConversationTexts.QrCharacterLabel, ConversationTexts.QrCharacterPrompt, ConversationQuickReplyCategory.Memory),
                Reply(ConversationTexts.QrBeenLabel, ConversationTexts.QrBeenPrompt, ConversationQuickReplyCategory.Map),
                Reply(ConversationTexts.QrDangersLabel, ConversationTexts.QrDangersPrompt, ConversationQuickReplyCategory.Map),
                Reply(ConversationTexts.QrResourcesLabel, ConversationTexts.QrResourcesPrompt, ConversationQuickReplyCategory.Map),
                Reply(ConversationTexts.QrWaitLabel, ConversationTexts.QrWaitPrompt, ConversationQuickReplyCategory.Movement, true),
                Reply(ConversationTexts.QrRetreatLabel, ConversationTexts.QrRetreatPrompt, ConversationQuickReplyCategory.Movement, true),
                Reply(ConversationTexts.QrFollowLabel, ConversationTexts.QrFollowPrompt, ConversationQuickReplyCategory.Movement, true),
                Reply(ConversationTexts.QrGuardLabel, ConversationTexts.QrGuardPrompt, ConversationQuickReplyCategory.Movement, true),
                Reply(ConversationTexts.QrHomeLabel, ConversationTexts.QrHomePrompt, ConversationQuickReplyCategory.Movement, true),
                Reply(ConversationTexts.QrNoFirstLabel, ConversationTexts.QrNoFirstPrompt, ConversationQuickReplyCategory.Rules, true),
                Reply(ConversationTexts.QrNoChaseLabel, ConversationTexts.QrNoChasePrompt, ConversationQuickReplyCategory.Rules, true),
                Reply(ConversationTexts.QrContinueLabel, ConversationTexts.QrContinuePrompt, ConversationQuickReplyCategory.Work, true),
                Reply(ConversationTexts.QrCancelLabel, ConversationTexts.QrCancelPrompt, ConversationQuickReplyCategory.Work, true),
                Reply(ConversationTexts.QrPlatformLabel, ConversationTexts.QrPlatformPrompt, ConversationQuickReplyCategory.Work, true),
                Reply(ConversationTexts.QrFenceLabel, ConversationTexts.QrFencePrompt, ConversationQuickReplyCategory.Work, true),
                Reply(ConversationTexts.QrScoutLabel, ConversationTexts.QrScoutPrompt, ConversationQuickReplyCategory.Work, true)
            };
        }

        public string CompanionName { get; }
        public string Context { get; private set; } = CoreText.Text(ConversationTexts.NoState);
        public string Greeting => CoreText.Text(ConversationTexts.Greeting);
        public string TranscriptHint => CoreText.Text(ConversationTexts.TranscriptHint);
        private readonly List<ConversationUtterance> history = new List<ConversationUtterance>();
        public IReadOnlyList<ConversationUtterance> History => history.AsReadOnly();

        /// <summary>
        /// A null name falls back to the default name, and the name is bounded to 64 characters; if
        /// cleaning leaves nothing but whitespace, for example a name made only of control
        /// characters, the default name is used instead.
        /// </summary>
        public ConversationPresentation(string companionName = null)
        {
            string display = DisplayText(companionName ?? CoreText.Text(ConversationTexts.DefaultName),
                64, out bool shortened);
            CompanionName = string.IsNullOrWhiteSpace(display)
                ? CoreText.Text(ConversationTexts.DefaultName) : display;
        }

        /// <summary>
        /// A null snapshot gives the no-state text, a blank status gives the no-state message, and
        /// otherwise the status is bounded to 376 characters and wrapped in the StatusNow format.
        /// </summary>
        public void SetContext(DialogueSnapshot snapshot)
        {
            if (snapshot == null)
            {
                Context = CoreText.Text(ConversationTexts.NoState);
                return;
            }
            string status = DisplayText(snapshot.Status, 376, out bool shortened);
            Context = string.IsNullOrWhiteSpace(status)
                ? CoreText.Text(ConversationTexts.NoStateMessage)
                : CoreText.Format(DialogueReplyTexts.StatusNow, status);
        }

        public bool AddPlayerUtterance(string text)
        {
            return Add(ConversationSpeaker.Player, text);
        }

        public bool AddCompanionUtterance(string text)
        {
            return Add(ConversationSpeaker.Companion, text);
        }

        public void Clear() { history.Clear(); }

        /// <summary>
        /// Returns false and stores nothing when the cleaned text is empty or whitespace, such as a
        /// message of only newlines, which become spaces and trim away.
        /// </summary>
        private bool Add(ConversationSpeaker speaker, string text)
        {
            string display = DisplayText(text, MaximumUtteranceCharacters, out bool shortened);
            if (string.IsNullOrWhiteSpace(display)) return false;
            // Eviction happens before adding, so the count never exceeds MaximumUtterances.
            if (history.Count == MaximumUtterances) history.RemoveAt(0);
            history.Add(new ConversationUtterance(speaker, display, shortened));
            return true;
        }

        /// <summary>
        /// Non-action replies in the category are always returned; an action reply is returned only
        /// if its prompt parses successfully and canControl is true, and when canInteract is false
        /// its parsed intent must also be one the policy treats as a safe control.
        /// </summary>
        public IReadOnlyList<ConversationQuickReply> GetQuickReplies(
            ConversationQuickReplyCategory category, bool canControl, bool canInteract)
        {
            List<ConversationQuickReply> result = new List<ConversationQuickReply>();
            foreach (ConversationQuickReply reply in Replies())
            {
                if (reply.Category != category) continue;
                if (reply.IsAction)
                {
                    DialogueParseResult parse = RussianDialogueParser.Parse(reply.Prompt);
                    if (!parse.Success || !canControl) continue;
                    if (!canInteract && !DialogueCommandPolicy.IsSafeControl(parse.Intent.Kind)) continue;
                }
                result.Add(reply);
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Copies at most maximum + 1 cleaned characters (one more when a surrogate pair is
        /// appended as the last step), which is enough to tell whether the trimmed text exceeds
        /// maximum.
        /// </summary>
        private static string DisplayText(string value, int maximum, out bool shortened)
        {
            shortened = false;
            if (string.IsNullOrEmpty(value)) return "";
            StringBuilder builder = new StringBuilder(Math.Min(value.Length, maximum + 2));
            int index = 0;
            while (index < value.Length && builder.Length <= maximum)
            {
                char c = value[index++];
                // Control characters such as newlines and tabs become spaces, so displayed text
                // stays on one line.
                if (char.IsControl(c)) builder.Append(' ');
                else if (char.IsHighSurrogate(c))
                {
                    if (index < value.Length && char.IsLowSurrogate(value[index]))
                    {
                        builder.Append(c);
                        builder.Append(value[index++]);
                    }
                    else builder.Append('\uFFFD');
                }
                else builder.Append(char.IsLowSurrogate(c) ? '\uFFFD' : c);
            }
            string trimmed = builder.ToString().Trim();
            // Shortened when input was left unread or the trimmed copy is still too long; for
            // example a 400-letter string with maximum 384 stops reading at 385 characters with
            // index 385 < 400.
            shortened = index < value.Length || trimmed.Length > maximum;
            if (!shortened) return trimmed;
            // Leaves room for the marker so the result length stays within maximum; in the
            // 400-letter example take is 384 minus the marker length.
            int take = Math.Min(trimmed.Length, maximum - ShortenedMarker.Length);
            // Steps back one character so the cut never separates a surrogate pair.
            if (take > 0 && char.IsHighSurrogate(trimmed[take - 1])) take--;
            return trimmed.Substring(0, take).TrimEnd() + ShortenedMarker;
        }
    }
}
