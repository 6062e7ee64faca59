/*
 * Builds the one-line chat replies for trade goals: the purchase plan, sell permission, where a
 * trader is, what to buy from them, the coin count and the current Hildir quest step. Each public
 * method picks a localization key from the plan's status or stage. It fills that key through F,
 * with item names passed through Safe and numbers through N, then appends optional suffixes and
 * cuts the result with Clip. The t callback turns a key into a template, name turns an item id
 * into a display name, and russian selects the language for biome, dungeon, camp and trader names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Тексты ответов торговых целей: названия предметов в «ёлочках», числа цифрами через
    /// <c>InvariantCulture</c>. Незнакомый код ресурса показываем голым id.
    /// </summary>
    public static class TradeAnswers
    {
        /// <summary>
        /// Invariant culture keeps a count printing the same digits whatever the game's locale.
        /// </summary>
        private static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Строка без аргументов по ошибке не роняет разговор: сырой ключ честнее, чем исчезнувший ответ.</summary>
        private static string F(Func<string, string> t, string key, params object[] args)
        {
            // A template whose placeholders outnumber args, or whose braces are malformed, makes
            // string.Format throw. For example, "{0} for {2}" with two args returns the template
            // unformatted.
            try { return string.Format(CultureInfo.InvariantCulture, t(key), args); }
            catch (FormatException) { return t(key); }
        }

        /// <summary>
        /// Отображаемое имя с защитой: любое исключение локализации или пустое имя возвращает сам id,
        /// а теги разметки из имени убираются.
        /// </summary>
        private static string Safe(Func<string, string> name, string id)
        {
            // An empty id gives an empty name without calling the lookup.
            if (string.IsNullOrEmpty(id)) return "";
            try
            {
                var n = name(id);
                // The pattern strips tags of 1 to 40 characters with no inner angle brackets, so
                // "<color=yellow>Axe</color>" becomes "Axe".
                return string.IsNullOrEmpty(n)
                    ? id
                    : System.Text.RegularExpressions.Regex.Replace(n, @"<[^<>]{1,40}>", "");
            }
            catch (Exception) { return id; }
        }

        /// <summary>Разум говорит одной строкой чата; длинную реплику режем — но игру не валим.</summary>
        private static string Clip(string text) =>
            text.Length <= 384 ? text : text.Substring(0, 383) + "…";

        /// <summary>
        /// English uses the raw enum name; Russian looks it up through GoalTexts by that same name.
        /// </summary>
        private static string Biome(KbBiome biome, bool russian) =>
            russian ? GoalTexts.BiomeName(biome.ToString(), false) : biome.ToString();

        // ------------------------------------------------------------ покупка

        public static string Buy(TradeGoalPlan plan, Func<string, string> t, Func<string, string> name, bool russian)
        {
            // With no resolved id, the player's own words stand in for the item name.
            var item = plan.Item.Length > 0 ? Safe(name, plan.Item) : plan.Words;
            // Invalid, UnknownItem and an early NotSold come back from the planner before a trader
            // is chosen, so the name falls back to empty.
            var trader = plan.Trader?.Name(russian) ?? "";
            switch (plan.Status)
            {
                case TradeGoalStatus.UnknownItem:
                case TradeGoalStatus.Invalid:
                    return Clip(F(t, "tradeplan.unknown_item", item.Length > 0 ? item : plan.Words));
                case TradeGoalStatus.NotSold:
                    return Clip(F(t, "tradeplan.not_sold", item));
                case TradeGoalStatus.AlreadyHave:
                    return Clip(F(t, "tradeplan.have", item));

                // Hildir's quest key wins, then a boss name if the planner got one for the key;
                // otherwise the raw key is shown.
                case TradeGoalStatus.Locked:
                    var hildir = HildirQuests.OfKey(plan.LockKey);
                    if (hildir != null)
                        return Clip(F(t, "tradeplan.locked_hildir", item, trader,
                            russian ? hildir.DungeonRu : hildir.DungeonEn));
                    if (plan.LockBoss.Length > 0)
                        return Clip(F(t, "tradeplan.locked_boss", item, trader, Safe(name, plan.LockBoss)));
                    return Clip(F(t, "tradeplan.locked_key", item, trader, plan.LockKey));

                case TradeGoalStatus.UnknownPlace:
                    // The planner only reaches this status after picking an offer whose trader is
                    // in the catalog, so Trader is set here and in the cases below.
                    return Clip(F(t, "tradeplan.unknown_place", trader, plan.Trader.CampName(russian)) + Cosmetic(plan, t, russian));

                case TradeGoalStatus.NeedsFarTravel:
                    return Clip(F(t, "tradeplan.far", trader, plan.Trader.CampName(russian), Biome(plan.Trader.Biome, russian)));

                case TradeGoalStatus.NotEnoughCoins:
                    var c = plan.Coins;
                    // The "have" figure is everything the plan could gather. Price 500 with 100 in
                    // the pack, 150 in chests and 200 from sales gives have 450, short 50.
                    var shortText = F(t, "tradeplan.short", item, N(plan.Price), N(c.FromPack + c.FromChest + c.SaleCoins), N(c.Shortfall));
                    // Valuables the player forbade selling trigger a hint to allow the sale. If
                    // they are worth less than the shortfall, a hint to earn more is added as
                    // well. Shortfall 50 with 30 forbidden gives both hints.
                    if (plan.ForbiddenValuables > 0)
                        shortText += F(t, "tradeplan.hint_sell", N(plan.ForbiddenValuables));
                    if (plan.ForbiddenValuables < c.Shortfall)
                        shortText += t("tradeplan.hint_earn");
                    return Clip(shortText);
            }

            // Ready, and any status not handled above, lands here. Steps are listed in walking
            // order: chest coins, chest goods, travel, sell, buy, home, joined with arrows.
            var steps = new List<string>();
            if (plan.Coins.FromChest > 0)
                steps.Add(F(t, "tradeplan.step.chest_coins", N(plan.Coins.FromChest)));
            if (plan.SaleNeedsChest)
                steps.Add(t("tradeplan.step.chest_goods"));
            steps.Add(F(t, "tradeplan.step.go", plan.Trader.CampName(russian), Biome(plan.Trader.Biome, russian)));
            if (plan.Coins.Sales.Count > 0)
                steps.Add(F(t, "tradeplan.step.sell",
                    string.Join(", ", plan.Coins.Sales.Select(s => N(s.Units) + "× «" + Safe(name, s.Item) + "»")),
                    N(plan.Coins.SaleCoins)));
            // The amount bought is whole packs times stack size, so it can exceed the request: 5
            // units at stack 2 is 3 packs, which is 6. A missing offer counts as a stack of 1.
            steps.Add(F(t, "tradeplan.step.buy",
                N((long)plan.Packs * (plan.Offer?.Stack ?? 1)), item, trader));
            steps.Add(t("tradeplan.step.home"));

            var readyText = F(t, "tradeplan.ready", "«" + item + "»", N(plan.Price), string.Join(" → ", steps))
                            + Cosmetic(plan, t, russian);
            // Set by the planner when trading is disallowed or the remaining budget is below the
            // price.
            if (plan.NeedsGrant)
                readyText += F(t, "tradeplan.grant", N(plan.Price));
            return Clip(readyText);
        }

        /// <summary>Приписка к ответу, если покупка лишь косметическая.</summary>
        private static string Cosmetic(TradeGoalPlan plan, Func<string, string> t, bool russian)
        {
            // Only advice judged Cosmetic adds a note; no advice adds nothing.
            if (plan.Advice == null || plan.Advice.Worth != TradeWorth.Cosmetic) return "";
            return F(t, "tradeplan.cosmetic", plan.Advice.Reason(russian));
        }

        // ----------------------------------------------------------- продажа

        public static string Permission(TradePhrase phrase, Func<string, string> t, Func<string, string> name, bool russian)
        {
            // Refusals override the rest of the phrase and are listed as raw strings, not display
            // names.
            if (phrase.Refused.Count > 0)
                return Clip(F(t, "tradeplan.sell.refused",
                    string.Join(", ", phrase.Refused)));

            // All valuables, named items or nothing, in that order of precedence.
            var what = phrase.AllValuables
                ? t("tradeplan.sell.all")
                : phrase.Items.Count > 0
                    ? string.Join(", ", phrase.Items.Select(i => "«" + Safe(name, i) + "»"))
                    : t("tradeplan.sell.none");

            // Only ForbidSell gets the forbidden template; every other kind is read as an
            // allowance with its exceptions appended.
            if (phrase.Kind == TradePhraseKind.ForbidSell)
                return Clip(F(t, "tradeplan.sell.forbidden", what));

            var text = F(t, "tradeplan.sell.allowed", what);
            if (phrase.Except.Count > 0)
                text += F(t, "tradeplan.sell.except",
                    string.Join(", ", phrase.Except.Select(i => "«" + Safe(name, i) + "»")));
            return Clip(text);
        }

        // ----------------------------------------------------------- справки

        /// <summary>Ответ на вопрос, где торговец: по одному ответу на каждое состояние достижимости.</summary>
        public static string Where(KnowledgeBase kb, TraderInfo trader, TradeGoalFacts facts, Func<int, int> tierOf, Func<string, string> t, bool russian)
        {
            // UnknownPlace and any other reach value fall to the default unknown-place answer.
            // NotInWorld reuses the not-sold template with the trader's name.
            switch (TraderTravel.Reach(kb, trader, facts, tierOf))
            {
                case TraderReach.Known:
                    return Clip(F(t, "tradeplan.where.known", trader.Name(russian), trader.CampName(russian), Biome(trader.Biome, russian)));
                case TraderReach.NeedsFarTravel:
                    return Clip(F(t, "tradeplan.far", trader.Name(russian), trader.CampName(russian), Biome(trader.Biome, russian)));
                case TraderReach.NotInWorld:
                    return Clip(F(t, "tradeplan.not_sold", trader.Name(russian)));
                default:
                    return Clip(F(t, "tradeplan.unknown_place", trader.Name(russian), trader.CampName(russian)));
            }
        }

        public static string Advice(KnowledgeBase kb, TraderInfo trader, TradeGoalFacts facts, Func<string, string> t, Func<string, string> name, bool russian)
        {
            // At most five recommendations are named, each as item, price and reason. After them
            // come up to two distinct items from this trader judged Cosmetic, as things to skip.
            var top = TradeWishlist.Recommend(kb, trader.Id, facts.GlobalKeys, facts.Held, true);
            var answer = top.Count == 0
                ? F(t, "tradeplan.advice.none", trader.Name(russian))
                : F(t, "tradeplan.advice", trader.Name(russian),
                    string.Join("; ", top.Take(5).Select(p =>
                        "«" + Safe(name, p.Key.Item) + "» " + (russian ? "за " : "for ") + N(p.Key.Price) + " — " + p.Value.Reason(russian))));
            var skip = kb.Trades
                .Where(o => o.Trader == trader.Id && TradeWishlist.Judge(kb, o.Item).Worth == TradeWorth.Cosmetic)
                .Select(o => o.Item).Distinct().Take(2).ToList();
            if (skip.Count > 0)
                answer += F(t, "tradeplan.advice.skip", string.Join(", ", skip.Select(i => "«" + Safe(name, i) + "»")));
            return Clip(answer);
        }

        public static string Coins(TradeGoalFacts facts, Func<string, string> t)
        {
            // Chest coins count only with the Containers right. The last two figures are the coin
            // value of all valuables and of those the player allows selling.
            var v = facts.Valuables();
            return Clip(F(t, "tradeplan.coins", N(facts.InPack("Coins")), N(facts.InChests("Coins")),
                N(CoinAccounting.ValueOf(v)), N(CoinAccounting.ValueOf(facts.Sell.Sellable(v)))));
        }

        public static string Hildir(HildirPlan plan, Func<string, string> t, Func<string, string> name, bool russian)
        {
            // These two stages answer without touching plan.Quest; every other stage reads it.
            if (plan.Stage == HildirStage.Done) return Clip(t("tradeplan.hildir.done"));
            if (plan.Stage == HildirStage.MeetHildir) return Clip(t("tradeplan.hildir.meet"));

            var q = plan.Quest;
            var dungeon = russian ? q.DungeonRu : q.DungeonEn;
            var biome = Biome(q.Biome, russian);
            // The same fixed 200 fills the silver slot in the carry, clear and heavy texts.
            var silver = N(200);

            string text;
            switch (plan.Stage)
            {
                case HildirStage.FindDungeon:
                    text = F(t, "tradeplan.hildir.find", N(q.Number), dungeon, biome);
                    break;
                case HildirStage.CarryChest:
                    text = F(t, "tradeplan.hildir.carry", Safe(name, q.Chest), silver);
                    break;
                default:
                    text = F(t, "tradeplan.hildir.clear", N(q.Number), dungeon, biome, Safe(name, q.Boss), silver);
                    break;
            }

            // Three names at most, with " …" when more exist: five unlocks show three names and an
            // ellipsis.
            if (plan.Unlocks.Count > 0)
                text += F(t, "tradeplan.hildir.unlocks",
                    string.Join(", ", plan.Unlocks.Take(3).Select(o => "«" + Safe(name, o.Item) + "»")) + (plan.Unlocks.Count > 3 ? " …" : ""));

            // At most one block suffix; any other block value adds nothing.
            if (plan.Block == ResolverBlock.NeedsDungeon)
                text += t("tradeplan.hildir.block_dungeon");
            else if (plan.Block == ResolverBlock.NeedsFarTravel)
                text += t("tradeplan.hildir.block_far");

            if (plan.TooHeavy)
                text += F(t, "tradeplan.hildir.heavy", silver);

            return Clip(text);
        }
    }
}
