/*
 * Turns collected facts about the companion and its world into short spoken replies, and does no
 * game or file access of its own. Answer splits a request into topic codes and joins the matching
 * topic answers (health, food, ammo, pack, mood, time) with single spaces. Nearest, Next and
 * NeedsHeadline answer wider questions about places, the next boss and current shortages. All
 * wording comes from CompanionTalkTexts keys through the given translator, so the methods here
 * only choose keys and work out the numbers placed in them. Shared helpers sort and cap lists,
 * round values and reject NaN or infinite floats before any division.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Every free answer about the living world: what the companion knows firsthand.
    // No game or file access here; the game side only collects facts and lets the texts say them.
    public static class CompanionTalkAnswers
    {
        // Below which the companion counts as badly hurt.
        public const float LowHealthShare = 0.40f;
        // Below which stamina is worth saying aloud rather than left implied.
        public const float LowStaminaShare = 0.25f;
        // The margin kept for weight not yet counted.
        public const float NearFullMarginKg = 15f;
        // An honest warning before the ammunition runs out entirely.
        public const int LowAmmo = 10;
        // How many stacks are named before a list is cut short.
        public const int MaximumListed = 4;

        // Day-fraction phase boundaries: night ends at 0.25 and begins again at 0.75.
        public const float NightEnds = 0.25f;
        /// <summary>
        /// Morning runs from NightEnds up to this fraction, noon up to EveningStarts, and evening
        /// up to NightStarts; Time tests them in that order.
        /// </summary>
        public const float MorningEnds = 0.40f;
        public const float EveningStarts = 0.65f;
        public const float NightStarts = 0.75f;

        // One reply from saying. The resource carries its tags, nothing else.
        public static string Answer(string resource, CompanionTalkFacts facts, TalkTranslate t)
        {
            // The topics are answered in the order the parser returns them, so one request can
            // carry several topics.
            var codes = CompanionQuestionParser.Codes(resource);
            var builder = new StringBuilder();
            foreach (var code in codes)
            {
                // An unknown code maps to an empty part, which the length check below then drops.
                var part = code == "health" ? Health(facts, t)
                    : code == "food" ? Food(facts, t)
                    : code == "ammo" ? Ammo(facts, t)
                    : code == "pack" ? Pack(facts, t)
                    : code == "mood" ? Mood(facts, t)
                    : code == "time" ? Time(facts, t) : "";
                if (part.Length > 0)
                {
                    // A space goes only between parts, so the reply has no leading or trailing
                    // space.
                    if (builder.Length > 0) builder.Append(' ');
                    builder.Append(part);
                }
            }
            return builder.ToString();
        }

        public static string Health(CompanionTalkFacts f, TalkTranslate t)
        {
            // A null fact set, a missing or non-positive maximum, or a non-finite health value all
            // give the "unknown" text, which also keeps the later health / max division from
            // dividing by zero.
            if (f == null || !Positive(f.MaxHealth) || !Finite(f.Health))
                return CompanionTalkTexts.Text(t, "talk.health.unknown");
            // Negative health is shown as zero. Stamina that is not finite counts as zero, and a
            // non-positive maximum drops stamina from the line altogether.
            var health = Math.Max(0f, f.Health);
            var max = f.MaxHealth;
            var stamina = Finite(f.Stamina) ? Math.Max(0f, f.Stamina) : 0f;
            var maxS = Positive(f.MaxStamina) ? f.MaxStamina : 0f;
            var text = maxS > 0f
                ? CompanionTalkTexts.Text(t, "talk.health", R(health), R(max), Percent(health, max), R(stamina), R(maxS))
                : CompanionTalkTexts.Text(t, "talk.health.only", R(health), R(max), Percent(health, max));
            // Only one warning is added and low health wins. For example, 30 of 100 health (0.30 ≤
            // 0.40) says "low" even when stamina is also nearly gone.
            if (health / max <= LowHealthShare)
                text += CompanionTalkTexts.Text(t, "talk.health.low");
            else if (maxS > 0f && stamina / maxS <= LowStaminaShare)
                text += CompanionTalkTexts.Text(t, "talk.health.tired");
            return text;
        }

        public static string Food(CompanionTalkFacts f, TalkTranslate t)
        {
            var builder = new StringBuilder();
            var kinds = new List<string>();
            // A food counts as active only while its remaining seconds are finite and above zero.
            // Each one is named with its whole minutes left, rounded up.
            if (f.ActiveFoods != null)
                foreach (var food in f.ActiveFoods)
                    if (food != null && food.SecondsLeft > 0f && Finite(food.SecondsLeft))
                        kinds.Add(CompanionTalkTexts.Text(t, "talk.food.item", food.Name, Minutes(food.SecondsLeft)));
            builder.Append(kinds.Count > 0
                ? CompanionTalkTexts.Text(t, "talk.food.active", Join(kinds, t))
                : CompanionTalkTexts.Text(t, "talk.food.none"));
            // The stacks in the pack are listed only when at least one has a positive count.
            // Otherwise the reply falls back to the bare unit count, or to "none" when FoodUnits
            // is zero or less.
            if (f.FoodUnits > 0 && CountKinds(f.FoodStacks) > 0)
                builder.Append(CompanionTalkTexts.Text(t, "talk.food.pack", f.FoodUnits, Stacks(f.FoodStacks, t, MaximumListed)));
            else if (f.FoodUnits > 0)
                builder.Append(CompanionTalkTexts.Text(t, "talk.food.pack.count", f.FoodUnits));
            else
                builder.Append(CompanionTalkTexts.Text(t, "talk.food.pack.none"));
            // The auto-eat note is added only when nothing is active yet food is carried, because
            // that is the one case where the setting explains the hunger.
            if (!f.AutoEatAllowed && kinds.Count == 0 && f.FoodUnits > 0)
                builder.Append(CompanionTalkTexts.Text(t, "talk.food.autoeat.off"));
            return builder.ToString();
        }

        public static string Ammo(CompanionTalkFacts f, TalkTranslate t)
        {
            // The total counts every positive ammo stack, whether or not it fits the weapon. It is
            // used only to tell whether there is more ammo than the weapon can use.
            int total = 0;
            foreach (var stack in f.AmmoStacks)
                if (stack != null && stack.Count > 0)
                    total += stack.Count;
            // With no ranged weapon, the reply lists whatever ammo is carried instead of judging
            // how much is left.
            if (string.IsNullOrEmpty(f.RangedWeapon))
                return total > 0
                    ? CompanionTalkTexts.Text(t, "talk.ammo.noweapon.stacks", Stacks(f.AmmoStacks, t, MaximumListed))
                    : CompanionTalkTexts.Text(t, "talk.ammo.noweapon");
            var fitting = Math.Max(0, f.AmmoForWeapon);
            var key = f.RangedIsCrossbow ? "talk.ammo.crossbow" : "talk.ammo.bow";
            var text = CompanionTalkTexts.Text(t, key, f.RangedWeapon, fitting);
            // Stacks are listed when some carried ammo does not fit the weapon, or when more than
            // one kind is present.
            if (total > fitting || CountKinds(f.AmmoStacks) > 1)
                text += CompanionTalkTexts.Text(t, "talk.ammo.stacks", Stacks(f.AmmoStacks, t, MaximumListed));
            // Zero fitting ammo says "out". From 1 to 9 it says "low". LowAmmo itself, 10, gets no
            // warning.
            if (fitting == 0)
                text += CompanionTalkTexts.Text(t, "talk.ammo.out");
            else if (fitting < LowAmmo)
                text += CompanionTalkTexts.Text(t, "talk.ammo.low");
            return text;
        }

        public static string Pack(CompanionTalkFacts f, TalkTranslate t)
        {
            var builder = new StringBuilder();
            // Weight is shown and the full check is made only when the current weight is finite
            // and the maximum is positive.
            var carried = Finite(f.CarryWeight) && Positive(f.MaxCarryWeight);
            if (carried)
                builder.Append(CompanionTalkTexts.Text(t, "talk.pack", R(Math.Max(0f, f.CarryWeight)), R(f.MaxCarryWeight)));
            var kinds = CountKinds(f.Pack);
            if (kinds == 0)
                builder.Append(CompanionTalkTexts.Text(t, "talk.pack.empty"));
            else
            {
                // The pack list allows two more entries than other lists, at most six. For
                // example, nine kinds list the six largest and add "3 more".
                var listed = kinds > MaximumListed + 2 ? MaximumListed + 2 : kinds;
                var line = Stacks(f.Pack, t, listed);
                if (kinds > listed) line += CompanionTalkTexts.Text(t, "talk.pack.more", kinds - listed);
                builder.Append(CompanionTalkTexts.Text(t, "talk.pack.top", line));
            }
            // The full warning fires within 15 kg of the limit: with a 300 kg maximum, it starts
            // at 285 kg.
            if (carried && f.CarryWeight >= f.MaxCarryWeight - NearFullMarginKg)
                builder.Append(CompanionTalkTexts.Text(t, "talk.pack.full"));
            // Trim removes any surrounding whitespace that the joined text pieces may leave.
            return builder.ToString().Trim();
        }

        public static string Mood(CompanionTalkFacts f, TalkTranslate t)
        {
            string physical;
            if (!Positive(f.MaxHealth) || !Finite(f.Health))
                physical = CompanionTalkTexts.Text(t, "talk.health.unknown");
            else
            {
                var share = Percent(f.Health, f.MaxHealth);
                // A null food list counts as fed, so missing food data never makes the companion
                // report hunger.
                var satisfied = f.ActiveFoods == null || HasActiveFood(f.ActiveFoods);
                var tired = Positive(f.MaxStamina) && Finite(f.Stamina)
                            && f.Stamina / f.MaxStamina <= LowStaminaShare;
                // Only one state is chosen, in this order of priority: hurt, hungry, tired, good.
                // The tired text reports the stamina percentage rather than the health percentage.
                if (f.Health / f.MaxHealth <= LowHealthShare)
                    physical = CompanionTalkTexts.Text(t, "talk.mood.hurt", share);
                else if (!satisfied)
                    physical = CompanionTalkTexts.Text(t, "talk.mood.hungry", share);
                else if (tired)
                    physical = CompanionTalkTexts.Text(t, "talk.mood.tired", Percent(f.Stamina, f.MaxStamina));
                else
                    physical = CompanionTalkTexts.Text(t, "talk.mood.good", share);
            }
            // A null or blank activity adds nothing. Otherwise the trimmed activity is added after
            // the physical state.
            var activity = (f.Activity ?? "").Trim();
            if (activity.Length > 0)
                physical += CompanionTalkTexts.Text(t, "talk.mood.doing", activity);
            return physical;
        }

        // Time is the world's own clock, the same fraction everyone in this world shares.
        public static string Time(CompanionTalkFacts f, TalkTranslate t)
        {
            // A negative day, or a fraction that is not finite or lies outside 0–1, gives the
            // "unknown" text and no countdown.
            if (f.Day < 0 || !Finite(f.DayFraction) || f.DayFraction < 0f || f.DayFraction > 1f)
                return CompanionTalkTexts.Text(t, "talk.time.unknown");
            var fraction = f.DayFraction;
            var phase = fraction < NightEnds || fraction >= NightStarts ? "talk.time.phase.night"
                : fraction < MorningEnds ? "talk.time.phase.morning"
                : fraction < EveningStarts ? "talk.time.phase.noon" : "talk.time.phase.evening";
            var text = CompanionTalkTexts.Text(t, "talk.time.day", f.Day, CompanionTalkTexts.Text(t, phase));
            // When the day length is not positive, the countdown uses 1800 seconds per day. All
            // minute counts below are at least 1.
            var dayLength = Positive(f.DayLengthSeconds) ? f.DayLengthSeconds : 1800f;
            if (fraction >= NightEnds && fraction < NightStarts)
            {
                // During daylight this counts down to nightfall. For example, at 0.45 with 1800 s
                // per day, (0.75 − 0.45) × 1800 / 60 gives 9 minutes.
                var ahead = Math.Max(1, (int)Math.Round((NightStarts - fraction) * dayLength / 60f));
                text += CompanionTalkTexts.Text(t, "talk.time.tonight", ahead);
            }
            else
            {
                // After nightfall, dawn comes on the next day's fraction; before dawn it is still today's.
                var wait = fraction >= NightStarts ? (1f - fraction + NightEnds) : NightEnds - fraction;
                // For example, at 0.85 the wait is 1 − 0.85 + 0.25 = 0.40, or 12 minutes. At 0.05
                // the wait is 0.20, or 6 minutes.
                var ahead = Math.Max(1, (int)Math.Round(wait * dayLength / 60f));
                text += CompanionTalkTexts.Text(t, "talk.time.todawn", ahead);
            }
            return text;
        }

        // Needs is not its own question but what health, food, ammunition, tools and load point at together.
        public static string NeedsHeadline(CompanionTalkFacts f, TalkTranslate t)
        {
            // Each check adds at most one item, so the headline can list anything from zero to six
            // needs, in a fixed order.
            var lacks = new List<string>();
            if (Positive(f.MaxHealth) && Finite(f.Health) && f.Health / f.MaxHealth <= LowHealthShare)
                lacks.Add(CompanionTalkTexts.Text(t, "talk.needs.heal"));
            // "Eat" needs a known food list with nothing active, while "food" depends only on
            // FoodUnits, so both can show at once.
            if (f.ActiveFoods != null && !HasActiveFood(f.ActiveFoods))
                lacks.Add(CompanionTalkTexts.Text(t, "talk.needs.eat"));
            if (f.FoodUnits <= 0)
                lacks.Add(CompanionTalkTexts.Text(t, "talk.needs.food"));
            // This uses the raw AmmoForWeapon value, without the clamp that Ammo applies. Any
            // value below 10 asks for bolts or arrows.
            if (!string.IsNullOrEmpty(f.RangedWeapon) && f.AmmoForWeapon < LowAmmo)
                lacks.Add(CompanionTalkTexts.Text(t, f.RangedIsCrossbow ? "talk.needs.bolts" : "talk.needs.arrows"));
            if (!string.IsNullOrEmpty(f.BrokenTool))
                lacks.Add(CompanionTalkTexts.Text(t, "talk.needs.repair", f.BrokenTool));
            if (Finite(f.CarryWeight) && Positive(f.MaxCarryWeight) && f.CarryWeight >= f.MaxCarryWeight - NearFullMarginKg)
                lacks.Add(CompanionTalkTexts.Text(t, "talk.needs.unload"));
            return lacks.Count > 0
                ? CompanionTalkTexts.Text(t, "talk.needs.list", Join(lacks, t))
                : CompanionTalkTexts.Text(t, "talk.needs.nothing");
        }

        // The nearest known place of the asked kind, with its distance, direction and how long ago it was seen.
        public static string Nearest(string code, IReadOnlyList<TalkPlace> places, float x, float z, long nowTicks, TalkTranslate t, bool russian = true)
        {
            var key = CompanionTalkTexts.PlaceKey(code);
            // The place name is worked out first, so the "none" reply can still name the kind that
            // was asked for.
            var name = key.Length > 0 ? CompanionTalkTexts.Text(t, key) : code ?? "";
            if (places == null || !Finite(x) || !Finite(z))
                return CompanionTalkTexts.Text(t, "talk.nearest.unavailable");
            var wanted = SubkindsOf(code);
            var count = 0;
            var best = -1;
            var bestDistance = float.MaxValue;
            for (var index = 0; index < places.Count; index++)
            {
                var place = places[index];
                // Places of other subkinds, or with non-finite coordinates, are neither counted
                // nor measured.
                if (!wanted.Contains(place.Subkind) || !Finite(place.X) || !Finite(place.Z))
                    continue;
                count++;
                var dx = place.X - x;
                var dz = place.Z - z;
                // Distance is flat, on X and Z only. On a tie, the earlier place in the list is
                // kept, because the test uses a strict "less than".
                var distance = (float)Math.Sqrt(dx * dx + dz * dz);
                if (distance < bestDistance) { bestDistance = distance; best = index; }
            }
            if (best < 0)
                return CompanionTalkTexts.Text(t, "talk.nearest.none", name);
            var place2 = places[best];
            var age = Age(nowTicks - place2.LastSeenTicks, t);
            // Anything closer than 1 m is reported as "here", with no distance or compass
            // direction.
            var text = bestDistance < 1f
                ? CompanionTalkTexts.Text(t, "talk.nearest.here", name, age)
                : CompanionTalkTexts.Text(t, "talk.nearest", name, R(bestDistance), RemoteTalkRules.Compass(place2.X - x, place2.Z - z, russian), age);
            // The count includes the nearest place itself, so it is added only when there is at
            // least one more.
            if (count > 1) text += CompanionTalkTexts.Text(t, "talk.nearest.count", count);
            return text;
        }
        public static HashSet<MapMarkerSubkind> SubkindsOf(string code)
        {
            var subkinds = new HashSet<MapMarkerSubkind>();
            // Three group codes expand to several subkinds. Any other code is read as a single
            // subkind name.
            switch (code ?? "")
            {
                case "Berries": subkinds.Add(MapMarkerSubkind.Cloudberry); subkinds.Add(MapMarkerSubkind.Raspberry); subkinds.Add(MapMarkerSubkind.Blueberry); break;
                case "Ore": subkinds.Add(MapMarkerSubkind.CopperOre); subkinds.Add(MapMarkerSubkind.IronDeposit); subkinds.Add(MapMarkerSubkind.Tin); subkinds.Add(MapMarkerSubkind.Silver); subkinds.Add(MapMarkerSubkind.BlackMetal); break;
                case "Entrance": subkinds.Add(MapMarkerSubkind.Cave); subkinds.Add(MapMarkerSubkind.Crypt); subkinds.Add(MapMarkerSubkind.Trove); break;
                default:
                    {
                        var code2 = code ?? "";
                        // The parse is case-sensitive. The first-letter check stops numeric
                        // strings from being parsed as enum values, and IsDefined rejects values
                        // the enum does not name.
                        if (code2.Length > 0 && char.IsLetter(code2[0]) && Enum.TryParse(code2, false, out MapMarkerSubkind subkind) && subkind != MapMarkerSubkind.None && Enum.IsDefined(typeof(MapMarkerSubkind), subkind)) subkinds.Add(subkind);
                        break;
                    }
            }
            return subkinds;
        }

        // Only places in their current condition that classify to a known subkind.
        public static List<TalkPlace> PlacesFrom(IEnumerable<ObservedPlace> places)
        {
            var result = new List<TalkPlace>();
            if (places == null) return result;
            foreach (var place in places)
            {
                // Places that are not present, and places that cannot be classified to a real
                // subkind, are left out, so Nearest only ever sees usable entries.
                if (place == null || place.Condition != ObservedPlaceCondition.Present) continue;
                if (!MapMarkerRules.TryClassify(place, out _, out var subkind) || subkind == MapMarkerSubkind.None) continue;
                result.Add(new TalkPlace(subkind, place.X, place.Z, place.LastObservedTicks));
            }
            return result;
        }

        // The next boss, where it lives and what is still missing to prepare for it.
        // Item names are passed in, the catalog and its languages stay on the game side.
        public static string Next(WorldFacts world, Func<string, string> itemName, TalkTranslate t, bool russian = true)
        {
            // A null world is replaced with empty facts, so the next boss is the first one in the
            // chain.
            var facts = world ?? new WorldFacts();
            var step = NextBoss(facts);
            if (step == null) return CompanionTalkTexts.Text(t, "talk.next.alldone");
            var biomeKey = CompanionTalkTexts.BiomeKey(step.Biome);
            var text = CompanionTalkTexts.Text(t, "talk.next.boss", BossName(step, russian),
                biomeKey.Length > 0 ? CompanionTalkTexts.Text(t, biomeKey) : step.Biome);
            // Each goal goes into "missing" if it is mandatory and into "useful" otherwise. A goal
            // of more than one unit is written as a stack with its count.
            var verdict = BossChainPrepReadiness.Judge(step.Id, new BossPrepFacts { World = facts });
            var missing = new List<string>();
            var useful = new List<string>();
            foreach (var goal in verdict.Goals)
            {
                var name = itemName == null ? goal.Item : (itemName(goal.Item) ?? goal.Item);
                var line = goal.Units > 1 ? CompanionTalkTexts.Text(t, "talk.stack", name, goal.Units) : name;
                (goal.Mandatory ? missing : useful).Add(line);
            }
            // A Prepare verdict with no mandatory goals adds no readiness text, and any other
            // status adds none either. Missing items are capped at four and useful items at two.
            if (verdict.Status == BossPrepStatus.Prepare && missing.Count > 0)
                text += CompanionTalkTexts.Text(t, "talk.next.prepare", Limited(missing, t, MaximumListed));
            else if (verdict.Status == BossPrepStatus.Ready)
                text += CompanionTalkTexts.Text(t, "talk.next.ready");
            if (useful.Count > 0)
                text += CompanionTalkTexts.Text(t, "talk.next.useful", Limited(useful, t, 2));
            var orderKey = CompanionTalkTexts.BossOrderKey(step.Id);
            // Boss steps without an order key simply get no ordering hint.
            if (orderKey.Length > 0) text += CompanionTalkTexts.Text(t, "talk.next.order", CompanionTalkTexts.Text(t, orderKey));
            return text;
        }

        // The lowest place in the order that has not been defeated: the boss this
        // companion is for right now. Null, once everything is dealt with.
        public static BossChainStep NextBoss(WorldFacts world)
        {
            BossChainStep best = null;
            foreach (var step in BossChainData.Steps)
            {
                // With a null world nothing counts as defeated. When two steps share the lowest
                // Order, the first one in Steps wins.
                if (world != null && world.Defeated(step.DefeatKey)) continue;
                if (best == null || step.Order < best.Order) best = step;
            }
            return best;
        }

        // The Russian name when asked for; otherwise the first alias written only in
        // Latin letters, and failing that the prefab.
        public static string BossName(BossChainStep step, bool russian)
        {
            if (step == null) return "";
            if (russian) return step.NameRu;
            foreach (var alias in step.Aliases)
            {
                // An alias qualifies only if it is not empty and uses only A–Z or a–z, so an alias
                // with a space or a hyphen is skipped.
                var latin = alias.Length > 0;
                foreach (var letter in alias)
                    if ((letter < 'A' || letter > 'Z') && (letter < 'a' || letter > 'z')) { latin = false; break; }
                if (latin)
                    return alias;
            }
            return step.Prefab;
        }

        // Whether any food effect is still running.
        private static bool HasActiveFood(List<TalkFood> foods)
        {
            foreach (var food in foods)
                if (food != null && food.SecondsLeft > 0f && Finite(food.SecondsLeft)) return true;
            return false;
        }

        private static int CountKinds(List<TalkStack> stacks)
        {
            int kinds = 0;
            // Only stacks with a positive count are counted as kinds, the same rule that Stacks
            // uses to build its list.
            if (stacks != null) foreach (var stack in stacks) if (stack != null && stack.Count > 0) kinds++;
            return kinds;
        }

        // Largest piles first, name second, so an honest list survives any input order.
        public static string Stacks(List<TalkStack> stacks, TalkTranslate t, int maximum)
        {
            var items = new List<TalkStack>();
            if (stacks != null) foreach (var stack in stacks) if (stack != null && stack.Count > 0) items.Add(stack);
            // Stacks are sorted by count from largest to smallest, then by name using ordinal
            // comparison, so equal piles always come out in the same order.
            items.Sort((a, b) => a.Count != b.Count ? b.Count.CompareTo(a.Count) : string.CompareOrdinal(a.Name, b.Name));
            var parts = new List<string>();
            // At least one stack is listed, even when the maximum is zero or negative.
            for (var index = 0; index < items.Count && index < Math.Max(1, maximum); index++)
                parts.Add(CompanionTalkTexts.Text(t, "talk.stack", items[index].Name, items[index].Count));
            return Join(parts, t);
        }

        private static string Limited(List<string> items, TalkTranslate t, int maximum)
        {
            if (items.Count <= maximum) return Join(items, t);
            // For example, six items with a maximum of four list the first four and then add "2
            // more".
            return Join(items.GetRange(0, maximum), t) + CompanionTalkTexts.Text(t, "talk.next.more", items.Count - maximum);
        }

        private static string Join(List<string> parts, TalkTranslate t)
        {
            return string.Join(", ", parts);
        }

        public static string Age(long ticks, TalkTranslate t)
        {
            if (ticks <= 0L) return CompanionTalkTexts.Text(t, "talk.age.now");
            // 600,000,000 ticks of 100 ns make one minute. Integer division rounds down, so 90
            // minutes reads as 1 hour and 47 hours reads as 1 day.
            var seen = ticks / 600000000L;
            if (seen < 1L) return CompanionTalkTexts.Text(t, "talk.age.now");
            if (seen < 60L) return CompanionTalkTexts.Text(t, "talk.age.min", seen);
            if (seen < 60L * 24L) return CompanionTalkTexts.Text(t, "talk.age.hour", seen / 60L);
            return CompanionTalkTexts.Text(t, "talk.age.day", seen / (60L * 24L));
        }

        private static int Minutes(float seconds)
        {
            // Minutes are rounded up and are never below 1: 61 s gives 2 minutes, and 5 s gives 1.
            return Math.Max(1, (int)Math.Ceiling(seconds / 60f));
        }

        private static int Percent(float value, float max)
        {
            // The ratio is clamped to 0–1 before scaling, so the result is always between 0 and
            // 100, and 0 when max is not positive.
            return max > 0f ? (int)Math.Round(Math.Max(0f, Math.Min(1f, value / max)) * 100f) : 0;
        }

        private static string R(float value)
        {
            // Math.Round rounds halves to even, so 2.5 shows as "2". The invariant culture keeps
            // the digits the same in every language.
            return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// A positive value must also be finite, so NaN and infinity fail both checks.
        /// </summary>
        private static bool Positive(float value) { return Finite(value) && value > 0f; }
    }
}
