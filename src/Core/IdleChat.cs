using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the companion says while he is just standing there or pottering about, and why his auto-work has stopped.
    /// Pure: no game, no clock, no dice. Everything it needs arrives in an <see cref="IdleChatContext"/> and an
    /// <see cref="IdleState"/>, plus a roll and "now" handed in by the adapter.
    /// </summary>
    public static class IdleChat
    {
        /// <summary>Something is missing that his owner should know about.</summary>
        public const double WeightWarn = 4;
        /// <summary>The drive he spent most of today on.</summary>
        public const double WeightNewestDeed = 4;
        /// <summary>Anything else he did at least once today.</summary>
        public const double WeightOtherDeed = 2;
        public const double WeightRain = 3;
        public const double WeightCold = 2;
        public const double WeightBell = 3;
        /// <summary>The ordinary daytime pool.</summary>
        public const double WeightDay = 1.5;
        public const double WeightBiome = 1.5;
        /// <summary>Something of his own to say, nothing in the world.</summary>
        public const double WeightQuiet = 2;

        /// <summary>The suffix a deed uses in its chat keys and topics, <c>""</c> for none.</summary>
        public static string DeedSuffix(IdleDeed deed)
        {
            switch (deed)
            {
                case IdleDeed.Wood: return "wood";
                case IdleDeed.Stone: return "stone";
                case IdleDeed.Deposit: return "deposit";
                case IdleDeed.Cook: return "cook";
                case IdleDeed.Fish: return "fish";
                case IdleDeed.Refuel: return "refuel";
                case IdleDeed.Tend: return "tend";
                case IdleDeed.Collect: return "collect";
                case IdleDeed.Repair: return "repair";
                case IdleDeed.Rest: return "rest";
                case IdleDeed.Plant: return "plant";
                case IdleDeed.Fetch: return "fetch";
            }
            return "";
        }

        /// <summary>The noun line for a deed's count, <c>""</c> for the rest.</summary>
        public static string NounKey(IdleDeed deed)
        {
            switch (deed)
            {
                case IdleDeed.Wood: return "idle.noun.wood";
                case IdleDeed.Stone: return "idle.noun.stone";
                case IdleDeed.Refuel: return "idle.noun.fire";
                case IdleDeed.Repair: return "idle.noun.piece";
                case IdleDeed.Plant: return "idle.noun.sapling";
                case IdleDeed.Fetch: return "idle.noun.item";
            }
            return "";
        }

        /// <summary>Whether a deed's two-count line names how many, rather than how many times.</summary>
        public static bool HasCountLine(IdleDeed deed)
        {
            switch (deed)
            {
                case IdleDeed.Wood:
                case IdleDeed.Stone:
                case IdleDeed.Cook:
                case IdleDeed.Fish:
                case IdleDeed.Refuel:
                case IdleDeed.Collect:
                case IdleDeed.Repair:
                case IdleDeed.Plant:
                case IdleDeed.Fetch:
                    return true;
            }
            return false;
        }

        /// <summary>Which <c>idle.chat.warn.*</c> line a warning names, <c>""</c> for none.</summary>
        public static string WarnSuffix(IdleWarn warn)
        {
            switch (warn)
            {
                case IdleWarn.LowFood: return "lowfood";
                case IdleWarn.NoFuel: return "nofuel";
                case IdleWarn.NoHammer: return "nohammer";
                case IdleWarn.NoChest: return "nochest";
                case IdleWarn.AnimalsHungry: return "animals";
                case IdleWarn.NoStation: return "nostation";
            }
            return "";
        }

        static IEnumerable<string> WarnLines(IdleWarn warn)
        {
            var prefix = "idle.chat.warn." + WarnSuffix(warn);
            // Only these two warnings have two variants. Each variant gets half of WeightWarn, so
            // a warning's total share stays 4.
            if (warn == IdleWarn.LowFood || warn == IdleWarn.NoFuel)
            {
                yield return prefix + ".a";
                yield return prefix + ".b";
            }
            else yield return prefix;
        }

        static readonly string[] MorningLines = { "idle.chat.morning.a", "idle.chat.morning.b", "idle.chat.morning.c" };
        static readonly string[] DayLines = { "idle.chat.day.a", "idle.chat.day.b", "idle.chat.day.c" };
        static readonly string[] EveningLines = { "idle.chat.evening.a", "idle.chat.evening.b", "idle.chat.evening.c" };
        // Under a roof.
        static readonly string[] RainRoofLines = { "idle.chat.rain.a", "idle.chat.rain.d", "idle.chat.rain.b" };
        // Caught out in it.
        static readonly string[] RainOpenLines = { "idle.chat.rain.b", "idle.chat.rain.c" };
        static readonly string[] ColdLines = { "idle.chat.cold.a", "idle.chat.cold.b" };
        static readonly string[] QuietLines = { "idle.chat.quiet.a", "idle.chat.quiet.b", "idle.chat.quiet.c", "idle.chat.quiet.d" };

        /// <summary>
        /// The order here sets the order of the warning candidates, and so which roll values land
        /// on them in Pick.
        /// </summary>
        static readonly IdleWarn[] AllWarns =
        {
            IdleWarn.LowFood, IdleWarn.NoStation, IdleWarn.NoFuel,
            IdleWarn.NoHammer, IdleWarn.NoChest, IdleWarn.AnimalsHungry,
        };

        static void AddPool(List<IdleChatCandidate> into, string[] keys, double total, string topic = "")
        {
            // The weight belongs to the pool, split evenly over its keys.
            double each = total / keys.Length;
            foreach (var key in keys) into.Add(new IdleChatCandidate(key, each, topic, 0, 0));
        }

        public static List<IdleChatCandidate> Candidates(in IdleChatContext ctx, IdleState state)
        {
            var list = new List<IdleChatCandidate>(24);
            int day = ctx.Day;

            // Something is wrong with how he lives, offered just once today.
            foreach (var warn in AllWarns)
            {
                // Warnings is tested as a bit set, so several warnings can be offered at once.
                if ((ctx.Warnings & warn) == 0) continue;
                var topic = "warn." + WarnSuffix(warn);
                // A null state means nothing is remembered, so every active warning is offered.
                if (state != null && state.Told(topic, day, 1)) continue;
                var lines = new List<string>(WarnLines(warn));
                double each = IdleChat.WeightWarn / lines.Count;
                foreach (var key in lines) list.Add(new IdleChatCandidate(key, each, topic, 1, 0));
            }

            // What he did today, one line per deed, the newest drive weighted highest.
            var deeds = ctx.Deeds;
            // A negative day skips deeds entirely.
            if (deeds != null && day >= 0)
            {
                deeds.TryNewest(day, out var newest);
                // Every code from Wood through Fetch is visited in order, which also fixes the
                // candidates' order.
                for (byte code = (byte)IdleDeed.Wood; code <= (byte)IdleDeed.Fetch; code++)
                {
                    var deed = (IdleDeed)code;
                    int times = deeds.Times(day, deed);
                    if (times <= 0) continue;
                    int amount = deeds.Amount(day, deed);
                    // Deeds without a count line, and counted deeds with no amount, fall back to
                    // the "done" line measured in times.
                    bool counted = amount > 0 && HasCountLine(deed);
                    // The count only when there is one worth saying, otherwise how many times.
                    int measure = counted ? amount : times;
                    var suffix = DeedSuffix(deed);
                    var topic = "deed." + suffix;
                    // Deeds pass their measure to Told, not the fixed 1 used for warnings, biome
                    // and why.
                    if (state != null && state.Told(topic, day, measure)) continue;
                    list.Add(new IdleChatCandidate(
                        counted ? "idle.chat.deed." + suffix + ".n" : "idle.chat.done." + suffix,
                        deed == newest ? IdleChat.WeightNewestDeed : IdleChat.WeightOtherDeed,
                        topic, measure, counted ? amount : 0));
                }
            }

            // The world, and him in it.
            if (ctx.RainOutside) AddPool(list, ctx.UnderRoof ? RainRoofLines : RainOpenLines, IdleChat.WeightRain);
            if (ctx.Cold) AddPool(list, ColdLines, IdleChat.WeightCold);

            // Any other part of the day adds no bell or daytime pool.
            switch (ctx.Part)
            {
                case IdleTexts.DayPart.Morning: AddPool(list, MorningLines, IdleChat.WeightBell); break;
                case IdleTexts.DayPart.Evening: AddPool(list, EveningLines, IdleChat.WeightBell); break;
                case IdleTexts.DayPart.Day: AddPool(list, DayLines, IdleChat.WeightDay); break;
            }

            // The land he stands in, once a day.
            var biome = BiomeSuffix(ctx.Biome);
            if (biome.Length > 0)
            {
                var topic = "biome." + biome;
                // A null state offers the biome line every time.
                if (state == null || !state.Told(topic, day, 1)) list.Add(new IdleChatCandidate("idle.chat.biome." + biome, IdleChat.WeightBiome, topic, 1, 0));
            }
            // The quiet pool is always added, so Candidates never returns an empty list and Pick
            // always has something to index.
            AddPool(list, QuietLines, IdleChat.WeightQuiet);
            return list;
        }

        /// <summary>
        /// The key comes from the lower-cased enum name, so renaming a biome member changes its
        /// key. None gives "" and no biome line.
        /// </summary>
        public static string BiomeSuffix(IdleBiome biome) => biome == IdleBiome.Unknown ? "" : biome.ToString().ToLowerInvariant();

        /// <summary>The deterministic core of <see cref="Say"/>: which candidate a given roll picks.</summary>
        public static IdleChatCandidate Pick(in IdleChatContext ctx, IdleState state, double roll)
        {
            var all = Candidates(in ctx, state);
            var usable = new List<IdleChatCandidate>(all.Count);
            // Skip what he said recently.
            if (state != null) foreach (var cand in all) if (!state.SaidRecently(cand.Key)) usable.Add(cand);
            // Everything was said recently: anything but the very last line.
            if (usable.Count == 0 && state != null)
                foreach (var cand in all) if (!string.Equals(cand.Key, state.LastLine, StringComparison.Ordinal)) usable.Add(cand);
            if (usable.Count == 0) usable = all;

            double total = 0;
            foreach (var cand in usable) total += cand.Weight;
            // The roll is forced into [0, 1). NaN, infinities and negatives become 0, and 1 or
            // more becomes 0.999999, so `at` stays below the total.
            double r = double.IsNaN(roll) || double.IsInfinity(roll) ? 0 : roll < 0 ? 0 : roll >= 1 ? 0.999999 : roll;
            // Walks the cumulative weights. With weights 4, 2 and 1.5 (total 7.5), roll 0.6 gives
            // at = 4.5, which passes 4 and stops below 6 on the second candidate.
            double at = r * total, acc = 0;
            foreach (var cand in usable)
            {
                acc += cand.Weight;
                if (at < acc) return cand;
            }
            // Reached only when rounding leaves `at` at or past the last sum. The list is never
            // empty because the quiet pool is always present.
            return usable[usable.Count - 1];
        }

        /// <summary>Remember what <see cref="Say"/> just chose, and the topic it told today.</summary>
        public static void Commit(IdleState state, in IdleChatCandidate pick, int day)
        {
            if (state == null || pick.Key.Length == 0) return;
            state.NoteLine(pick.Key);
            // Pool lines carry an empty topic, so only warnings, deeds and the biome are recorded
            // as told.
            if (pick.Topic.Length > 0) state.NoteTold(pick.Topic, day, pick.Measure);
        }

        /// <summary>
        /// The sentence a <paramref name="pick"/> is, with its deed noun and count substituted through <see cref="IdleTexts.Format"/>.
        /// </summary>
        public static string Text(in IdleChatCandidate pick, Func<string, string, string, string> translate, bool english)
        {
            if (pick.Key.Length == 0) return "";
            string noun = "";
            if (pick.Amount > 0 && pick.Key.StartsWith("idle.chat.deed.", StringComparison.Ordinal))
            {
                // "idle.chat.deed.wood.n" yields "wood", matched back to its deed to find the noun
                // key.
                var suffix = pick.Key.Substring("idle.chat.deed.".Length);
                int dot = suffix.IndexOf('.');
                if (dot > 0) suffix = suffix.Substring(0, dot);
                for (byte code = (byte)IdleDeed.Wood; code <= (byte)IdleDeed.Fetch; code++)
                    if (DeedSuffix((IdleDeed)code) == suffix)
                    {
                        noun = IdleTexts.Noun(NounKey((IdleDeed)code), pick.Amount, translate, english);
                        break;
                    }
            }
            return IdleTexts.Format(pick.Key, translate, pick.Amount, noun);
        }

        /// <summary>
        /// Why he has stopped working: the one line for that state, at most once a day, and only when
        /// <see cref="IdleState.CanSayWhy"/> allows it. <paramref name="translate"/> is supplied by the caller; <c>null</c> means
        /// nothing is said.
        /// </summary>
        public static string SayWhy(IdleState state, double now, int day, AutoWorkReason reason, IReadOnlyList<WorkProblem> active, double intervalSeconds,
            Func<string, string, string, string> translate, out string key)
        {
            key = "";
            // A null translate or a closed window says nothing and leaves state untouched.
            if (state == null || translate == null || !state.CanSayWhy(now)) return "";
            var what = IdleTexts.WhyKey(reason, active);
            if (what.Length == 0) return "";
            var topic = "why." + what;
            if (state.Told(topic, day, 1)) return "";
            var line = IdleTexts.T(what, translate);
            if (line.Length == 0) return "";
            // The wait and the daily topic are recorded only once a non-empty line exists, so an
            // untranslated key does not use up today's explanation.
            state.NoteWhy(now, intervalSeconds);
            state.NoteTold(topic, day, 1);
            key = what;
            return line;
        }

        /// <summary>
        /// The adapter's entry point: says one idle line now if <see cref="IdleState.CanChat"/> says so, chosen with the given roll.
        /// The caller draws the dice and supplies the translation; an empty result means he stayed silent.
        /// <paramref name="key"/> is the line spoken (<c>""</c> when silent).
        /// </summary>
        public static string Say(in IdleChatContext ctx, IdleState state, double now, double roll, double intervalSeconds,
            Func<string, string, string, string> translate, bool english, out string key)
        {
            key = "";
            if (state == null || translate == null || !state.CanChat(now)) return "";
            var pick = Pick(in ctx, state, roll);
            // Whether or not anything comes of it, the next chat waits this long.
            state.NoteChat(now, intervalSeconds);
            if (pick.Key.Length == 0) return "";
            var text = Text(in pick, translate, english);
            if (text.Length == 0) return "";
            // Committing only after the text is non-empty keeps lines that were never heard out of
            // the recent list and the told topics.
            Commit(state, in pick, ctx.Day);
            key = pick.Key;
            return text;
        }
    }
}
