/*
 * Turns a typed chat line into one of three sleep intents by looking up the whole phrase in fixed
 * catalogues, then decides whether a sleep order is accepted and how long an ordered sleep lasts.
 * TryParse builds two keys from the same text: one from RawKey, which keeps every word, and one
 * from Normalize, which drops filler words. It checks each key against the go-to-sleep, wake-up
 * and where-do-you-sleep sets, in that order. SleepOrderRules.Evaluate runs a fixed chain of
 * checks and wraps the first failing reason in a SleepOrderDecision. Active limits an ordered
 * sleep by elapsed seconds, with a longer limit at night.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.BedSleep
{
    /// <summary>
    /// Распознавание приказов сна по тексту: сравнение целой фразы с каталогами
    /// без поиска подстрок.
    /// </summary>
    public static class SleepPhrases
    {
        /// <summary>
        /// Tokens that Normalize removes. They are compared ordinally against tokens that are
        /// already lower-cased and have ё turned into е, so an entry only matches when written the
        /// same way.
        /// </summary>
        private static readonly HashSet<string> Fillers = new HashSet<string>(StringComparer.Ordinal)
        {
            "пожалуйста", "пж", "давай", "ну", "уже", "сейчас", "теперь",
            "можешь", "мне", "тогда", "ка", "же", "лучше",
            "please", "now", "just", "then", "ok", "okay", "can", "could"
        };

        /// <summary>
        /// Compared whole with ordinal equality against keys from RawKey and Normalize. An entry
        /// only matches when it is lower case, uses single spaces, has no punctuation or
        /// apostrophes and uses е for ё.
        /// </summary>
        private static readonly HashSet<string> GoToSleep = new HashSet<string>(StringComparer.Ordinal)
        {
            "ложись спать", "иди спать", "иди ложись спать", "иди ложись",
            "ложись", "спи", "спать", "поспи", "иди поспи", "поспать", "иди поспать", "ложись в кровать",
            "иди в кровать", "иди к кровати", "ложись в постель", "иди в постель",
            "иди ложись в кровать", "иди отдохни в кровати", "отдохни в кровати",
            "пора спать", "время спать", "ложись поспи", "ложись отдыхать", "иди отдыхать в кровать",
            "go to sleep", "go to bed", "sleep", "to bed", "lie down", "get some sleep",
            "take a nap", "time for bed", "time to sleep", "time to go to bed",
            "lie down in your bed", "sleep now", "go sleep"
        };

        /// <summary>
        /// "dont sleep" also matches "don't sleep", because both key builders drop apostrophes
        /// without leaving a gap.
        /// </summary>
        private static readonly HashSet<string> WakeUp = new HashSet<string>(StringComparer.Ordinal)
        {
            "проснись", "просыпайся", "вставай", "поднимайся", "подъем", "подъём", "хватит спать",
            "не спи", "встань", "вставай с кровати", "пора вставать",
            "wake up", "get up", "stop sleeping", "rise and shine", "dont sleep", "do not sleep", "up you get", "stand up"
        };

        /// <summary>
        /// Checked after the other two sets, so a key found in more than one set resolves to the
        /// earlier set.
        /// </summary>
        private static readonly HashSet<string> Where = new HashSet<string>(StringComparer.Ordinal)
        {
            "где ты спишь", "где твоя кровать", "у тебя есть кровать", "есть у тебя кровать",
            "где ты ночуешь", "где спишь", "какая у тебя кровать",
            "where do you sleep", "where is your bed", "do you have a bed", "where is your bed located", "which bed is yours"
        };

        /// <summary>Нижний регистр, ё как е, без пунктуации и без слов-связок.</summary>
        public static string Normalize(string text)
        {
            // Null, empty and over-120-character input all give the empty string, which TryParse
            // skips as a key.
            if (string.IsNullOrEmpty(text) || text.Length > 120)
            {
                return "";
            }

            // Ё обязана совпадать с Е, иначе одно и то же слово разойдётся в каталогах.
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char raw in text)
            {
                // Lowering first means an upper-case Ё also becomes ё, and the next step turns it
                // into е.
                char c = char.ToLowerInvariant(raw);
                if (c == 'ё')
                {
                    c = 'е';
                }

                // Letters and digits are kept. Straight and curly apostrophes vanish, so "don't"
                // becomes "dont". Every other character becomes a space that separates words.
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
                else if (c != '\'' && c != '’')
                {
                    sb.Append(' ');
                }
            }

            List<string> kept = new List<string>();
            // RemoveEmptyEntries collapses runs of spaces. For example, "ну,  иди спать!" gives
            // the tokens ну, иди and спать, and dropping the filler ну yields "иди спать".
            foreach (string token in sb.ToString().Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Fillers.Contains(token))
                {
                    kept.Add(token);
                }
            }

            // If every token is a filler, the result is the empty string.
            return string.Join(" ", kept);
        }

        /// <summary>
        /// Returns true with the matched intent, or false with intent left as None. Example: "Ну
        /// иди спать, пожалуйста" first gives the raw key "ну иди спать пожалуйста", which matches
        /// nothing, then the compact key "иди спать", which gives GoToSleep.
        /// </summary>
        public static bool TryParse(string text, out SleepIntent intent)
        {
            intent = SleepIntent.None;

            // Сначала фраза целиком, затем она же без слов-связок.
            string raw = RawKey(text);
            // RawKey is empty for exactly the inputs Normalize rejects, so nothing further is
            // tried.
            if (raw.Length == 0)
            {
                return false;
            }

            string compact = Normalize(text);
            foreach (string key in new[] { raw, compact })
            {
                // The compact key is empty when the phrase consisted only of filler words.
                if (key.Length == 0)
                {
                    continue;
                }

                // Within one key the order is go to sleep, then wake up, then where, and the first
                // hit returns.
                if (GoToSleep.Contains(key))
                {
                    intent = SleepIntent.GoToSleep;
                    return true;
                }

                if (WakeUp.Contains(key))
                {
                    intent = SleepIntent.WakeUp;
                    return true;
                }

                if (Where.Contains(key))
                {
                    intent = SleepIntent.WhereSleep;
                    return true;
                }
            }

            return false;
        }

        // Ключ фразы: те же границы слов, что у нормализатора, но все слова остаются.
        private static string RawKey(string text)
        {
            // Same cap and same character loop as Normalize. Both keys must split words at the
            // same places, or the two lookups would disagree on the same text.
            if (string.IsNullOrEmpty(text) || text.Length > 120)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char raw in text)
            {
                char c = char.ToLowerInvariant(raw);
                if (c == 'ё')
                {
                    c = 'е';
                }

                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                }
                else if (c != '\'' && c != '’')
                {
                    sb.Append(' ');
                }
            }

            return string.Join(" ",
                sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>
    /// Accepted is derived from the reason in the constructor, so a decision is accepted exactly
    /// when it was built with SleepOrderReason.Accepted. A default-constructed value has Accepted
    /// false.
    /// </summary>
    public readonly struct SleepOrderDecision
    {
        public bool Accepted { get; }
        public SleepOrderReason Reason { get; }
        public SleepOrderDecision(SleepOrderReason reason) { Reason = reason; Accepted = reason == SleepOrderReason.Accepted; }
        public override string ToString() => Reason.ToString();
    }

    /// <summary>
    /// Каждый отказ должен быть словом, а не тишиной.
    /// </summary>
    public static class SleepOrderRules
    {
        /// <summary>
        /// Дальше этой дистанции кровать считается слишком далёкой для приказа.
        /// </summary>
        public const float MaximumBedWalkMetres = 80f;
        /// <summary>
        /// Ordered-sleep limits in seconds, used by Active: 300 by day and 1500 (five times as
        /// long) at night.
        /// </summary>
        public const double DaySeconds = 300d;
        public const double NightSeconds = DaySeconds * 5d;

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. For example, a disabled
        /// companion reports Disabled even if it also has no bed, so reordering these lines changes
        /// which refusal is reported.
        /// </summary>
        public static SleepOrderDecision Evaluate(in SleepOrderInput i)
        {
            if (!i.Enabled) return new SleepOrderDecision(SleepOrderReason.Disabled);
            if (!i.Available) return new SleepOrderDecision(SleepOrderReason.NotAvailable);
            if (!i.CommanderAlive) return new SleepOrderDecision(SleepOrderReason.CommanderGone);
            if (i.Threat) return new SleepOrderDecision(SleepOrderReason.Threat);
            if (i.TaskActive) return new SleepOrderDecision(SleepOrderReason.Busy);
            if (i.Sleeping) return new SleepOrderDecision(SleepOrderReason.AlreadySleeping);
            if (!i.HasBed) return new SleepOrderDecision(SleepOrderReason.NoBed);
            // Distance must be finite, non-negative and at most 80. Exactly 80 is accepted, while
            // NaN, -1 or 80.1 give BedFar.
            if (!BedSleepRules.Finite(i.BedDistance) || i.BedDistance < 0f
                || i.BedDistance > MaximumBedWalkMetres)
                return new SleepOrderDecision(SleepOrderReason.BedFar);
            return new SleepOrderDecision(SleepOrderReason.Accepted);
        }

        /// <summary>Тот же разбор, но для приказа, отданного издалека.</summary>
        public static bool CanSleepRemotely(in SleepOrderInput i)
        {
            SleepOrderInput remote = i;
            remote.Remote = true;
            return Evaluate(in remote).Accepted;
        }

        /// <summary>
        /// Лимит сна по приказу: днём 5 минут, ночью 25.
        /// </summary>
        public static bool Active(double startedAt, double now, float dayFraction, bool timeSkipping)
        {
            // A NaN time, or a current time earlier than the start, counts as not active.
            if (double.IsNaN(startedAt) || double.IsNaN(now) || now < startedAt)
            {
                return false;
            }

            double elapsed = now - startedAt;
            // Night needs no time skip, a valid day fraction and InRestContinue, so during a time
            // skip the day limit applies. Example: started at 100 and now 450 gives elapsed 350,
            // which is active at night (350 ≤ 1500) but not by day (350 > 300).
            bool night = !timeSkipping && DailyRoutineRules.ValidFraction(dayFraction)
                && DailyRoutineRules.InRestContinue(dayFraction);
            // The bound is inclusive: an elapsed time of exactly 300 by day is still active.
            return elapsed <= (night ? NightSeconds : DaySeconds);
        }
    }
}
