/*
 * Builds a short report text from a primary ReportEvent and its related events, and defines the
 * limits, action, result and run-state types for an action chain. Build turns the primary event's
 * fact, progress, obstacle, option and ask into segments with a keep priority, folds the other
 * events into one line, and hands the list to Fit. Fit drops the lowest-priority segments until
 * the text fits the budget, then shortens the longest one. ChainLimits checks its bounds through
 * Valid, and ChainRun holds the mutable counters of one run, with Terminal and Active read from
 * Phase.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Merge des signaux “réponse généralisée” en un texte court.</summary>
    public static class ReportTextBuilder
    {
        /// <summary>
        /// Each fact folded in from another event is cut to this many characters before the facts
        /// are joined.
        /// </summary>
        private const int FoldLine = 80;

        /// <summary>
        /// Keep ranks segments for Fit: 100 is never dropped, and lower values go first.
        /// hasQuestion is true only when the primary Yes option has a non-empty translated label.
        /// Returns "" when primary is null or when no fact, progress or obstacle segment could be
        /// built.
        /// </summary>
        public static string Build(ReportEvent primary, IReadOnlyList<ReportEvent> others, int maxChars,
            ActivityStatusPresenter.Translate translate, out bool hasQuestion)
        {
            hasQuestion = false;
            if (primary == null) return "";
            var segments = new List<Segment>();
            var facts = primary.Facts;
            // The repeat count is capped at 99, so a Count of 150 is reported as 99.
            var countSuffix = primary.Count > 1 ? ProactiveReportTexts.Text(translate, "report.repeated", Math.Min(primary.Count, 99)) : "";
            var reason = ReportEvent.IsBlockKind(primary.Kind) ? ProactiveReportTexts.ReasonLabel(translate, primary.Reason) : "";

            if (facts.Fact.Length > 0)
                segments.Add(new Segment { Text = Sentence(facts.Fact, countSuffix), Keep = 100 });
            // A progress text wins over the numeric Done/Total form, which is used only when
            // Progress is empty.
            var progress = facts.Progress.Length > 0 ? ProactiveReportTexts.Text(translate, "report.progress", Strip(facts.Progress))
                : facts.HasNumbers ? ProactiveReportTexts.Text(translate, "report.progress_n", facts.Done, facts.Total) : "";
            if (progress.Length > 0)
                segments.Add(new Segment { Text = progress, Keep = 50 });
            // With no obstacle, a block kind with no fact still gets a segment, using its reason
            // label as the cause. That segment is kept at 100 when it is the only core statement,
            // otherwise at 60. It also carries the count suffix when no fact sentence took it.
            if (facts.Obstacle.Length > 0 || (facts.Fact.Length == 0 && ReportEvent.IsBlockKind(primary.Kind) && reason.Length > 0))
            {
                var cause = facts.Obstacle.Length > 0 ? facts.Obstacle : reason;
                segments.Add(new Segment { Text = ProactiveReportTexts.Text(translate, "report.block", Strip(cause)) + (facts.Fact.Length == 0 ? countSuffix : ""),
                    Keep = facts.Fact.Length > 0 ? 60 : 100 });
            }
            // Options and asks are never returned without a core statement.
            if (segments.Count == 0) return "";

            var primaryOption = primary.Yes;
            var altOption = primary.Different;
            if (primaryOption != null)
            {
                var label = ProactiveReportTexts.Text(translate, primaryOption.LabelKey);
                if (label.Length > 0)
                {
                    hasQuestion = true;
                    segments.Add(new Segment { Text = ProactiveReportTexts.Text(translate, "report.option", label), Keep = 100 });
                }
            }
            // An ask in the facts wins over the catalog ask key. It is kept at 70 beside a
            // question, otherwise at 30.
            var ask = facts.Ask.Length > 0 ? Strip(facts.Ask) : primary.CatalogAsk.Length > 0
                ? Strip(ProactiveReportTexts.Text(translate, primary.CatalogAsk)) : "";
            if (ask.Length > 0)
                segments.Add(new Segment { Text = ProactiveReportTexts.Text(translate, "report.ask", ask), Keep = hasQuestion ? 70 : 30 });
            // The reply wording mentions the alternative only when the alt label is non-empty.
            // PlainReply is stored so Fit can fall back to the plain wording if it removes the alt
            // segment.
            if (hasQuestion)
            {
                var altLabel = altOption == null ? "" : ProactiveReportTexts.Text(translate, altOption.LabelKey);
                if (altLabel.Length > 0)
                    segments.Add(new Segment { Text = ProactiveReportTexts.Text(translate, "report.alt", altLabel), Keep = 40, Tag = "alt" });
                segments.Add(new Segment
                {
                    Text = altLabel.Length > 0 ? ProactiveReportTexts.Text(translate, "report.reply_diff") : ProactiveReportTexts.Text(translate, "report.reply"),
                    Keep = 100, Tag = "reply", PlainReply = ProactiveReportTexts.Text(translate, "report.reply")
                });
            }
            if (others != null)
            {
                var folded = new List<string>();
                var extra = 0;
                foreach (var other in others)
                {
                    // Skips nulls and the primary itself, compared by reference.
                    if (other == null || (object)other == primary) continue;
                    // Fallback order is fact, obstacle, progress, then the reason label for block
                    // kinds only.
                    var otherFact = other.Facts.Fact.Length > 0 ? other.Facts.Fact
                        : other.Facts.Obstacle.Length > 0 ? other.Facts.Obstacle
                        : other.Facts.Progress.Length > 0 ? other.Facts.Progress
                        : ReportEvent.IsBlockKind(other.Kind) ? ProactiveReportTexts.ReasonLabel(translate, other.Reason) : "";
                    otherFact = ReportSanitizer.Fit(Strip(otherFact), FoldLine);
                    // The first two distinct non-empty texts are shown. Each later one that is not
                    // among those two adds to extra, even if it repeats. For example, five
                    // distinct facts give two shown and extra 3. Keep 10 makes this the first
                    // segment Fit drops.
                    if (otherFact.Length > 0 && folded.Count < 2 && !folded.Contains(otherFact)) folded.Add(otherFact);
                    else if (otherFact.Length > 0 && !folded.Contains(otherFact)) extra++;
                }
                if (folded.Count > 0)
                    segments.Add(new Segment { Text = ProactiveReportTexts.Text(translate, "report.fold", string.Join("; ", folded))
                        + (extra > 0 ? ProactiveReportTexts.Text(translate, "report.more", Math.Min(extra, 99)) : ""), Keep = 10 });
            }
            // The budget is never under 40, so a maxChars of 10 is treated as 40.
            return Fit(segments, Math.Max(40, maxChars));
        }

        /// <summary>
        /// Removes whitespace and trailing punctuation so the text can sit inside a template. For
        /// example, " Wood needed!. " becomes "Wood needed".
        /// </summary>
        private static string Strip(string text) { return text.Trim().TrimEnd('.', '!', '?', ';', ':', ',').Trim(); }

        private static string Sentence(string text, string suffix)
        {
            var value = text.Trim();
            if (value.Length == 0) return "";
            char last = value[value.Length - 1];
            // Adds a period unless the text already ends in . ! ? or …
            var result = last == '.' || last == '!' || last == '?' || last == '…' ? value : value + ".";
            // The suffix goes before the final mark. For example, "Chopped wood" with suffix S
            // becomes "Chopped wood" + S + ".".
            if (suffix.Length > 0) result = result.Substring(0, result.Length - 1) + suffix + result[result.Length - 1];
            return result;
        }

        private static string Join(List<Segment> segments)
        {
            // Empty segments are skipped so no double spaces appear.
            return string.Join(" ", segments.Where(s => s.Text.Length > 0).Select(s => s.Text));
        }

        /// <summary>
        /// Each pass removes the single segment with the lowest Keep below 100. On a tie, the
        /// earlier one in the list goes, because the comparison is strict. The loop stops once the
        /// text fits or only Keep-100 segments remain.
        /// </summary>
        private static string Fit(List<Segment> segments, int maxChars)
        {
            var text = Join(segments);
            while (text.Length > maxChars)
            {
                Segment victim = null;
                foreach (var segment in segments)
                    if (segment.Keep < 100 && segment.Text.Length > 0 && (victim == null || segment.Keep < victim.Keep)) victim = segment;
                if (victim == null) break;
                segments.Remove(victim);
                // Once the alternative is gone, the reply switches to the plain wording so it no
                // longer points at a missing option.
                if (victim.Tag == "alt")
                {
                    var reply = segments.FirstOrDefault(x => x.Tag == "reply");
                    if (reply != null && reply.PlainReply.Length > 0) reply.Text = reply.PlainReply;
                }
                text = Join(segments);
            }
            if (text.Length <= maxChars) return text;
            var big = segments.OrderByDescending(s => s.Text.Length).First();
            // others is the length of everything except the longest segment, counting one
            // separating space. For example, with text 150, longest 100 and maxChars 120: others
            // is 51, room is 69, and the rejoined text is 120.
            var others = text.Length - big.Text.Length + 1;
            var room = maxChars - others;
            // With under 20 characters of room, the whole text is cut instead of one segment.
            if (room < 20) return ReportSanitizer.Fit(text, maxChars);
            big.Text = ReportSanitizer.Fit(big.Text, room);
            return ReportSanitizer.Fit(Join(segments), maxChars);
        }

        /// <summary>
        /// The class is mutable because Fit rewrites Text in place.
        /// </summary>
        private sealed class Segment { public string Text = ""; public int Keep; public string Tag = ""; public string PlainReply = ""; }
    }

    /// <summary>Limites dures d'une chaîne.</summary>
    public sealed class ChainLimits
    {
        public int MaxActions = 40;
        public int MaxReplans = 80;
        public int MaxNoProgress = 2;
        public int MaxFailures = 2;
        public long MaxRunMilliseconds = 30 * 60 * 1000;
        public long MaxActionMilliseconds = 8 * 60 * 1000;
        public int HarvestPerAction = 20;
        public int CraftBatchesPerAction = 10;
        public int PlanningMilliseconds = 40;
        public int SmeltPerAction = 10;
        public int MaxQuantity = 10;

        /// <summary>
        /// MaxRunMilliseconds and MaxActionMilliseconds have only a lower bound, and
        /// PlanningMilliseconds may be zero. The defaults pass, with HarvestPerAction and
        /// MaxQuantity sitting at their upper bounds.
        /// </summary>
        public bool Valid
        {
            get
            {
                return MaxActions >= 1 && MaxActions <= 200 && MaxReplans >= 1 && MaxReplans <= 400 &&
                    MaxNoProgress >= 1 && MaxNoProgress <= 10 && MaxFailures >= 1 && MaxFailures <= 10 &&
                    MaxRunMilliseconds >= 1000 && MaxActionMilliseconds >= 1000 && HarvestPerAction >= 1 && HarvestPerAction <= 20 &&
                    CraftBatchesPerAction >= 1 && CraftBatchesPerAction <= 10 &&
                    SmeltPerAction >= 1 && SmeltPerAction <= 40 && PlanningMilliseconds >= 0 && MaxQuantity >= 1 &&
                    MaxQuantity <= 10;
            }
        }
    }

    public sealed class ChainAction
    {
        public ChainActionKind Kind;
        public string Item = "";
        public int Amount;
        public string Where = "";
        public string Producer = "";
        public int Level;
        public string Reason = "";
        public int StepIndex = -1;
        public ChainPause Pause;

        /// <summary>
        /// Made from the kind number, item, amount and place. Producer, Level, Reason and StepIndex
        /// are left out, so actions that differ only there share a key. For example, kind 3,
        /// "Wood", 5, "" gives "3|Wood|5|".
        /// </summary>
        public string Key { get { return ((int)Kind).ToString(CultureInfo.InvariantCulture) + "|" + Item + "|" + Amount.ToString(CultureInfo.InvariantCulture) + "|" + Where; } }
        /// <summary>
        /// A step of -1 leaves the pause tied to no step.
        /// </summary>
        internal static ChainAction PauseWith(ChainPause pause, string reason, int step = -1) { return new ChainAction { Kind = ChainActionKind.Pause, Pause = pause, Reason = reason, StepIndex = step }; }
    }

    public struct ChainStartResult
    {
        public bool Accepted;
        public bool NeedPresence;
        public string Reason;
        public string Reference;
        /// <summary>
        /// Every factory turns null strings into "", and only Started sets Accepted.
        /// </summary>
        public static ChainStartResult Started(string reference) { return new ChainStartResult { Accepted = true, Reference = reference ?? "", Reason = "" }; }
        public static ChainStartResult Refused(string reason) { return new ChainStartResult { Accepted = false, Reason = reason ?? "", Reference = "" }; }
        /// <summary>
        /// Refused like Refused, but also flags NeedPresence.
        /// </summary>
        public static ChainStartResult Presence(string reason) { return new ChainStartResult { Accepted = false, NeedPresence = true, Reason = reason ?? "", Reference = "" }; }
    }

    public struct ChainFlight
    {
        public ChainFlightStatus Status;
        public string Reason;
        public static ChainFlight Of(ChainFlightStatus status, string reason = "") { return new ChainFlight { Status = status, Reason = reason ?? "" }; }
    }

    /// <summary>Chaîne d'actions planifiées.</summary>
    public sealed class ChainRun
    {
        public long TaskKey;
        public string Item = "";
        public int Quantity;
        public ChainPhase Phase;
        public ChainPause Pause;
        private string reason = "";
        /// <summary>
        /// Null or empty becomes "", and control characters become spaces. Input up to 240
        /// characters is kept at full length. Longer input is cut to 239 characters plus "…", so
        /// 300 characters are stored as 240.
        /// </summary>
        public string Reason
        {
            get { return reason; }
            set
            {
                if (string.IsNullOrEmpty(value)) { reason = ""; return; }
                var bounded = new StringBuilder(Math.Min(value.Length, 240));
                foreach (var ch in value)
                {
                    if (bounded.Length >= 239 && value.Length > 240) break;
                    bounded.Append(char.IsControl(ch) ? ' ' : ch);
                    if (bounded.Length >= 240) break;
                }
                reason = value.Length > 240 ? bounded.ToString(0, Math.Min(bounded.Length, 239)) + "…" : bounded.ToString();
            }
        }
        public int Baseline;
        public string LastSignature = "";
        public int Actions;
        public int Replans;
        public int NoProgress;
        public int Failures;
        public int Resumes;
        public long ElapsedMs;
        public long FlightMs;
        public long LastTickMs;
        public ChainActionKind InFlightKind;
        public string InFlightItem = "";
        public int InFlightAmount;
        public string InFlightRef = "";
        public long ExpectedCommand;
        public ProgressionPlan Plan;
        public List<string> TempCraftPermissions = new List<string>();
        /// <summary>
        /// Paused and AwaitingConfirm count as Active. A phase outside both sets is neither
        /// Terminal nor Active.
        /// </summary>
        public bool Terminal { get { return Phase == ChainPhase.Done || Phase == ChainPhase.Cancelled; } }
        public bool Active { get { return Phase == ChainPhase.Running || Phase == ChainPhase.Paused || Phase == ChainPhase.AwaitingConfirm; } }
    }
}
