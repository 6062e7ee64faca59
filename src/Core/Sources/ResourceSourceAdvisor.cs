/*
 * Turns remembered resource sources into advice text. Advise queries the memory and hands that
 * result to the scout planner. From the result and the plan it builds two texts: a short chained
 * reply with a length cap, and a full sentence. The full sentence prefers the request's own text
 * and falls back to describing the query result. All wording goes through the translate delegate
 * using message keys.
 */
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    public sealed class SourceAdvice
    {
        public SourceQueryResult Query { get; internal set; }
        public ScoutRequest Request { get; internal set; }

        /// <summary>
        /// Short text for the chained reply, empty when there is nothing to say.
        /// </summary>
        public string ChainText { get; internal set; } = "";

        /// <summary>
        /// Full sentence for UI/diagnostics. Deliberately UI-neutral to keep core
        /// independent of Unity and chat handlers.
        /// </summary>
        public string FullText { get; internal set; } = "";

        /// <summary>
        /// Same condition that, when the commander is not in reach, appends the srcmem.chain.come
        /// text to ChainText.
        /// </summary>
        public bool StartsScout { get { return Request.IsAction; } }
    }

    /// <summary>
    /// Combines source memory with the scout planner into advice text.
    /// </summary>
    public static class ResourceSourceAdvisor
    {
        /// <summary>
        /// Longer replies are cut to 237 characters plus an ellipsis, so ChainText never exceeds
        /// this many characters.
        /// </summary>
        public const int ChainTextLimit = 238;

        public static SourceAdvice Advise(ResourceSourceMemory memory, SourceQuery query, SourceScoutContext context,
                                         SourceTranslate translate, bool commanderInReach)
        {
            SourceQueryResult result = ResourceSourceQueries.Query(memory, query);
            ScoutRequest request = SourceScoutPlanner.Plan(memory, result, context);
            var advice = new SourceAdvice
            {
                Query = result,
                Request = request,
                ChainText = ChainText(translate, result, request, commanderInReach)
            };
            // When the request yields no text, FullText falls back to describing the query result
            // instead of staying empty.
            string full = ResourceSourceText.Request(translate, request);
            advice.FullText = full.Length > 0 ? full : ResourceSourceText.Query(translate, result);
            return advice;
        }

        /// <summary>
        /// The request kind picks the message. In the default branch, only a usable best candidate
        /// or a recent ask or cooldown produces text. Any other reason returns an empty string
        /// before the suffix and the length cap are applied.
        /// </summary>
        public static string ChainText(SourceTranslate translate, SourceQueryResult result, ScoutRequest request,
                                       bool commanderInReach)
        {
            string resource = ResourceSourceText.Label(translate, request.Resource);
            string text;
            switch (request.Kind)
            {
                case ScoutRequestKind.Reverify:
                    text = ResourceSourceText.Text(translate, "srcmem.chain.reverify", resource,
                        Meters(request.TargetDistance),
                        ResourceSourceText.Direction(translate, request.TargetDirection));
                    break;
                case ScoutRequestKind.Survey:
                    // MaxSeconds also goes through Meters, so it is rounded and clamped like the
                    // radius even though it is a time.
                    text = ResourceSourceText.Text(translate, "srcmem.chain.survey", resource,
                        Meters(request.Radius), Meters(request.MaxSeconds));
                    break;
                case ScoutRequestKind.AskPlayer:
                    text = request.Ask == ScoutAsk.LeadMe
                        ? ResourceSourceText.Text(translate, "srcmem.chain.lead", resource,
                            Meters(request.TargetDistance),
                            ResourceSourceText.Direction(translate, request.TargetDirection))
                        : ResourceSourceText.Text(translate, "srcmem.chain.ask",
                            ResourceSourceText.Question(translate, request.Resource));
                    break;
                default:
                    SourceCandidate best = result.Best;
                    if (request.Reason == ScoutReason.HaveUsableSource && best != null)
                    {
                        text = ResourceSourceText.Text(translate, "srcmem.chain.known", resource,
                            Meters(best.Distance), ResourceSourceText.Direction(translate, best.DirectionIndex),
                            ResourceSourceText.Age(translate, best.AgeSeconds));
                    }
                    else if (request.Reason == ScoutReason.AskedRecently || request.Reason == ScoutReason.Cooldown)
                    {
                        text = ResourceSourceText.Text(translate, "srcmem.chain.wait", resource);
                    }
                    else
                    {
                        return "";
                    }
                    break;
            }

            if (request.IsAction && !commanderInReach)
            {
                text += ResourceSourceText.Text(translate, "srcmem.chain.come");
            }
            // For example, a 250-character text becomes its first 237 characters plus the
            // ellipsis, 238 in all. A text of exactly 238 characters is left whole.
            if (text.Length > ChainTextLimit)
            {
                return text.Substring(0, 237) + "…";
            }
            return text;
        }

        /// <summary>
        /// Math.Round here uses the default midpoint-to-even rule, so 12.5 gives 12 and 13.5 gives
        /// 14. Zero, negative, NaN and infinite values all give 0. Invariant culture keeps the
        /// digits free of locale formatting.
        /// </summary>
        private static string Meters(float value)
        {
            int rounded = value > 0f && !float.IsNaN(value) && !float.IsInfinity(value)
                ? (int)System.Math.Round(value)
                : 0;
            return rounded.ToString(CultureInfo.InvariantCulture);
        }
    }
}
