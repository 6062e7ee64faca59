/*
 * Decides the single next step of a preparation run from a readiness verdict, a list of
 * preparation goals and a persistent ledger of past tries. PreparationLimits names the time,
 * cycle, retry and waiting budgets, and PreparationLedger counts attempts per goal kind and need,
 * cycles and seconds waited, round-tripping those counts through a short text token.
 * ReadinessSufficiency.Decide only reads the ledger: attempts, cycles and waits are recorded
 * through its Note methods, and Begin or Restart must run for elapsed time to count. Decide
 * returns go, act on one goal, wait, ask the player, or a block with a campaign reason and retry
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Explicit limits instead of buried constants. Everything a guard or crate run is
    /// allowed to spend is named here, so a test can vary one limit and say what changed.
    /// </summary>
    public sealed class PreparationLimits
    {
        /// <summary>
        /// When set, Decide considers Useful goals alongside Mandatory ones.
        /// </summary>
        public bool IncludeUseful;
        /// <summary>
        /// Elapsed time above MaxSeconds, or a cycle count reaching MaxCycles, makes Decide block
        /// with BudgetTime.
        /// </summary>
        public double MaxSeconds = 900;
        public int MaxAttemptsPerNeed = 3;
        public int MaxCycles = 24;
        /// <summary>
        /// MinRetrySeconds is the pause between two attempts under one key; MaxWaitSeconds caps all
        /// daylight and weather waiting in a run.
        /// </summary>
        public double MinRetrySeconds = 15;
        public double MaxWaitSeconds = 1500;
    }

    /// <summary>
    /// Durable accounting of one preparation run, encoded as one bounded token.
    /// </summary>
    public sealed class PreparationLedger
    {
        public const int MaximumEntries = 16;

        private readonly Dictionary<string, int> attempts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> last = new Dictionary<string, double>(StringComparer.Ordinal);

        public int Cycles { get; private set; }
        public double WaitedSeconds { get; private set; }
        public bool Started => !double.IsNaN(StartedAt);
        /// <summary>
        /// NaN means not started; Begin sets the start only once, while Restart always resets it.
        /// </summary>
        public double StartedAt { get; private set; } = double.NaN;

        public void Begin(double now)
        {
            if (!Started) StartedAt = now;
        }

        /// <summary>A fresh preparation on the same campaign: budgets start over.</summary>
        public void Restart(double now)
        {
            attempts.Clear();
            last.Clear();
            StartedAt = now;
            Cycles = 0;
            WaitedSeconds = 0;
        }

        /// <summary>
        /// Zero before Begin, and never negative when the clock reads earlier than the start.
        /// </summary>
        public double Elapsed(double now) => Started ? Math.Max(0, now - StartedAt) : 0;

        public void NoteCycle()
        {
            Cycles++;
        }

        public void NoteWait(double seconds)
        {
            if (seconds > 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds)) WaitedSeconds += seconds;
        }

        /// <summary>
        /// A key is the kind ordinal, a dot, then the need ordinal; item and amount are not part of
        /// it, so all goals sharing kind and need share one attempt count.
        /// </summary>
        public static string KeyOf(PreparationGoal goal) =>
            ((byte)goal.Kind).ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
            + ((byte)goal.Need).ToString(System.Globalization.CultureInfo.InvariantCulture);

        public int AttemptsOf(PreparationGoal goal) => attempts.TryGetValue(KeyOf(goal), out int n) ? n : 0;
        public int TotalAttempts => attempts.Values.Sum();

        public bool MayAttempt(PreparationGoal goal, double now, PreparationLimits limits)
        {
            string key = KeyOf(goal);
            if (attempts.TryGetValue(key, out int n) && n >= limits.MaxAttemptsPerNeed) return false;
            // With 15 seconds, an attempt at 100 blocks retries until 115; a clock earlier than
            // the last attempt does not block.
            if (last.TryGetValue(key, out double at) && now >= at && now - at < limits.MinRetrySeconds) return false;
            return true;
        }

        public void NoteAttempt(PreparationGoal goal, double now)
        {
            string key = KeyOf(goal);
            // Once 16 keys are tracked, attempts for a new key are not counted.
            if (!attempts.ContainsKey(key) && attempts.Count >= MaximumEntries) return;
            attempts[key] = (attempts.TryGetValue(key, out int n) ? n : 0) + 1;
            last[key] = now;
        }

        /// <summary>Drop entries for needs that are no longer in the verdict: solved or stopped mattering.</summary>
        public void Prune(ICollection<string> activeKeys)
        {
            foreach (string key in attempts.Keys.ToList())
            {
                if (!activeKeys.Contains(key))
                {
                    attempts.Remove(key);
                    last.Remove(key);
                }
            }
        }

        /// <summary>A need this goal served left the verdict: its history is spent, so the next problem starts clean.</summary>
        public void NoteResolved(PreparationGoal goal)
        {
            attempts.Remove(KeyOf(goal));
            last.Remove(KeyOf(goal));
        }

        public string Encode()
        {
            // Version 1, then cycles, whole seconds waited capped at 100000, then key=count pairs
            // in ordinal key order: 3 cycles, 120.5 seconds and one attempt of key 2.5 give
            // 1|3|120|2.5=1.
            var builder = new System.Text.StringBuilder("1|")
                .Append(Cycles.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|')
                .Append(((int)Math.Min(100000d, WaitedSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
            bool first = true;
            foreach (var pair in attempts.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Adding stops once the next pair could pass 160 characters, the length TryDecode
                // accepts, and every later pair is left out.
                if (builder.Length + pair.Key.Length + 5 > 160) break;
                if (!first) builder.Append(';');
                builder.Append(pair.Key).Append('=').Append(pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                first = false;
            }
            return builder.ToString();
        }

        public static bool TryDecode(string text, out PreparationLedger ledger)
        {
            // On failure the out value is an empty ledger, not null; retry times and the start are
            // not in the token, so a decoded ledger is not Started and imposes no retry pause.
            ledger = new PreparationLedger();
            if (string.IsNullOrEmpty(text) || text.Length > 160) return false;
            string[] head = text.Split('|');
            if (head.Length != 4 || head[0] != "1") return false;
            // NumberStyles.None rejects signs and spaces, and values above 100000 are refused.
            if (!int.TryParse(head[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int cycles) || cycles > 100000)
                return false;
            if (!int.TryParse(head[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int waited) || waited > 100000)
                return false;
            var decoded = new PreparationLedger { Cycles = cycles, WaitedSeconds = waited };
            if (head[3].Length > 0)
            {
                foreach (string token in head[3].Split(';'))
                {
                    string[] pair = token.Split('=');
                    // Ordinals are the key's own identity (KeyOf); a separator or a foreign
                    // character is a corrupt save, not a different need.
                    if (pair.Length != 2 || pair[0].Length == 0 || pair[0].Length > 8
                        || !int.TryParse(pair[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int count)
                        || count > 1000 || !pair[0].All(c => char.IsDigit(c) || c == '.'))
                        return false;
                    // More than 16 pairs fails the whole decode instead of truncating it.
                    if (decoded.attempts.Count >= MaximumEntries) return false;
                    decoded.attempts[pair[0]] = count;
                }
            }
            ledger = decoded;
            return true;
        }
    }

    public sealed class ReadinessDecision
    {
        public ReadinessDecisionKind Kind;
        public PreparationGoal Next;
        public float WaitSeconds;
        public CampaignBlock Block;
        public bool Retryable;
        public ReadinessNeed AskAbout;
        public System.Collections.Generic.List<CampaignNeed> Missing = new System.Collections.Generic.List<CampaignNeed>();
        public string Reason = "";

        public static ReadinessDecision Go(string reason) => new ReadinessDecision { Kind = ReadinessDecisionKind.Go, Reason = reason };
    }

    /// <summary>
    /// Read-side only: maps a verdict plus an isolated plan onto one next action, a
    /// player-facing blocker, or go. It never talks to Valheim and never executes.
    /// </summary>
    public static class ReadinessSufficiency
    {
        /// <summary>
        /// Checks run in a fixed priority: no mandatory gap means go, then death, gaps only the
        /// player can fix, spent time or cycles, the first actionable goal in plan order, an
        /// impossible chain, a wait, a remaining player question and finally a generic block.
        /// </summary>
        public static ReadinessDecision Decide(ReadinessVerdict verdict, PreparationPlan plan, PreparationLedger ledger, PreparationLimits limits, double now)
        {
            if (verdict == null) throw new ArgumentNullException(nameof(verdict));
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));
            if (limits == null) throw new ArgumentNullException(nameof(limits));

            List<ReadinessGap> needed = verdict.Mandatory.ToList();
            if (needed.Count == 0)
            {
                // Non-mandatory gaps never delay go; they only change the note.
                string note = verdict.Gaps.Count == 0 ? "ready" : $"ready enough: {verdict.Gaps.Count} non-mandatory improvement(s) skipped";
                return ReadinessDecision.Go(note);
            }

            // Gaps the companion cannot fix itself: those remedied by asking, plus repeated death
            // and permission needs.
            List<ReadinessGap> players = needed.Where(g => g.Remedy == ReadinessRemedy.Ask || g.Need == ReadinessNeed.RepeatedDeath || g.Need == ReadinessNeed.Permission).ToList();
            if (verdict.HasMandatory(ReadinessNeed.Alive)) return Blocked(CampaignBlock.Dead, false, verdict, "the body is dead");

            // The player is asked at once only when every mandatory gap needs them; otherwise
            // fixable gaps are tried first and the question comes after no act or wait remains.
            if (players.Count > 0 && players.Count == needed.Count)
            {
                // A generic NotReady primary block is reported as NeedHelp; a more specific block
                // is kept.
                return new ReadinessDecision
                {
                    Kind = ReadinessDecisionKind.NeedPlayer,
                    Block = verdict.PrimaryBlock == CampaignBlock.NotReady ? CampaignBlock.NeedHelp : verdict.PrimaryBlock,
                    AskAbout = players[0].Need,
                    Missing = verdict.ToCampaignReadiness().Missing,
                    Reason = verdict.Summary
                };
            }

            if (ledger.Elapsed(now) > limits.MaxSeconds || ledger.Cycles >= limits.MaxCycles)
                return Blocked(CampaignBlock.BudgetTime, true, verdict, "preparation budget used: " + verdict.Summary);

            // An impossible chain (over budget, needs smelting) is reported before any wait:
            // it must not be reworded as a waiting period.
            List<PreparationGoal> candidates = plan.Goals.Where(g => g.Severity == ReadinessSeverity.Mandatory || (limits.IncludeUseful && g.Severity == ReadinessSeverity.Useful)).ToList();
            PreparationGoal impossible = null;
            foreach (PreparationGoal goal in candidates)
            {
                // Waits and questions are handled only after every actionable goal has been looked
                // at.
                if (goal.Kind == PreparationKind.WaitDaylight || goal.Kind == PreparationKind.WaitWeather || goal.Kind == PreparationKind.Ask) continue;
                if (goal.Kind == PreparationKind.Chain && !goal.Executable)
                {
                    // Only the first non-executable chain is kept, and it is reported only when no
                    // goal can be acted on.
                    impossible ??= goal;
                    continue;
                }
                // The first goal the ledger refuses ends the search: an exhausted count blocks
                // with Unknown, otherwise a pause of MinRetrySeconds is returned rather than
                // trying a later goal.
                if (!ledger.MayAttempt(goal, now, limits))
                {
                    if (ledger.AttemptsOf(goal) >= limits.MaxAttemptsPerNeed)
                        return Blocked(CampaignBlock.Unknown, false, verdict, $"tried {goal.Kind} for {goal.Need} {ledger.AttemptsOf(goal)} times without result: " + verdict.Summary);
                    return new ReadinessDecision { Kind = ReadinessDecisionKind.Wait, WaitSeconds = (float)limits.MinRetrySeconds, Block = CampaignBlock.None, Retryable = true, Reason = "pause before retrying " + goal.Kind };
                }
                return Act(goal);
            }
            if (impossible != null) return ChainBlocked(impossible, verdict);

            PreparationGoal wait = candidates.FirstOrDefault(g => g.Kind == PreparationKind.WaitDaylight || g.Kind == PreparationKind.WaitWeather);
            if (wait != null)
            {
                // With MaxWaitSeconds 1500, 1400 already waited and a goal asking 300 seconds, the
                // wait is 100 seconds; a goal without positive Seconds waits out the whole
                // remainder.
                double left = limits.MaxWaitSeconds - ledger.WaitedSeconds;
                if (left <= 0) return Blocked(wait.Kind == PreparationKind.WaitDaylight ? CampaignBlock.Night : CampaignBlock.Weather, true, verdict, "waited long enough: " + verdict.Summary);
                float seconds = (float)Math.Min(left, wait.Seconds > 0 ? wait.Seconds : left);
                return new ReadinessDecision { Kind = ReadinessDecisionKind.Wait, Next = wait, WaitSeconds = seconds, Retryable = true, Block = wait.Kind == PreparationKind.WaitDaylight ? CampaignBlock.Night : CampaignBlock.Weather, Missing = verdict.ToCampaignReadiness().Missing, Reason = wait.Reason };
            }

            if (players.Count > 0)
                return new ReadinessDecision { Kind = ReadinessDecisionKind.NeedPlayer, Block = CampaignBlock.NeedHelp, AskAbout = players[0].Need, Missing = verdict.ToCampaignReadiness().Missing, Reason = verdict.Summary };

            // The verdict's own block is used, with None becoming NotReady, and retry follows the
            // verdict.
            return Blocked(verdict.PrimaryBlock == CampaignBlock.None ? CampaignBlock.NotReady : verdict.PrimaryBlock, verdict.Retryable, verdict, "no way to fix: " + verdict.Summary);
        }

        private static ReadinessDecision Act(PreparationGoal goal) =>
            new ReadinessDecision { Kind = ReadinessDecisionKind.Act, Next = goal, Reason = goal.Reason };

        private static ReadinessDecision Blocked(CampaignBlock block, bool retryable, ReadinessVerdict verdict, string reason) =>
            new ReadinessDecision { Kind = ReadinessDecisionKind.Blocked, Block = block, Retryable = retryable, Missing = verdict.ToCampaignReadiness().Missing, Reason = reason };

        private static ReadinessDecision ChainBlocked(PreparationGoal goal, ReadinessVerdict verdict)
        {
            var missing = new List<CampaignNeed>();
            // Station shortages become station needs and all others item needs, each with an
            // amount of at least 1.
            foreach (ReadinessMissing m in goal.Missing)
                missing.Add(new CampaignNeed(goal.Class == PreparationClass.NeedsStation ? CampaignNeedKind.Station : CampaignNeedKind.Item, m.Item, Math.Max(1, m.Amount)));
            // NeedsStation maps to MissingStation, NeedsScout to NoKnownLocation, and every other
            // class to MissingMaterial.
            CampaignBlock block = goal.Class == PreparationClass.NeedsStation ? CampaignBlock.MissingStation
                : goal.Class == PreparationClass.NeedsScout ? CampaignBlock.NoKnownLocation : CampaignBlock.MissingMaterial;
            // Each shortage reads as the item, then xN when more than one, then its origins in
            // parentheses, such as A x3 (B,C); with no shortages the reason falls back to the
            // class name.
            string text = string.Join(", ", goal.Missing.Select(m => m.Item + (m.Amount > 1 ? " x" + m.Amount : "") + (m.Origins.Length > 0 ? " (" + m.Origins + ")" : "")));
            return new ReadinessDecision { Kind = ReadinessDecisionKind.Blocked, Block = block, Retryable = false, Next = goal, Missing = missing, Reason = goal.Item + " needs " + (text.Length > 0 ? text : goal.Class.ToString()) };
        }
    }
}
