/*
 * Quotes purchases and sales against the knowledge base, and turns trade stop reasons into Russian
 * or English message text. Assortment filters and orders one trader's offers. Buy runs its checks
 * in a fixed order and returns a quote whose Status names the first check that failed. Sell only
 * validates the count and the item. TradeRuntimeTexts keeps one key table: Key maps a stop to a
 * key, Text looks that key up in the chosen language, and Format fills the key's placeholders.
 * Nothing here keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Deterministic trade rules.
    /// They know nothing about Unity, sockets, files, or the Valheim inventory.</summary>
    public static class TradeRules
    {
        /// <summary>
        /// Buy marks any request above this many packs as Invalid.
        /// </summary>
        public const int MaximumPacks = 100000;

        /// <summary>
        /// Keeps the named trader's offers that have a positive stack and a non-negative price.
        /// Locked offers are dropped unless includeLocked is set. The trader name is matched
        /// case-sensitively. Results are sorted by item, then id, with ordinal comparison so the
        /// order does not depend on culture, and at most 1024 are returned.
        /// </summary>
        public static IReadOnlyList<KbTrade> Assortment(KnowledgeBase kb, string trader, TradeFacts facts = null,
            bool includeLocked = false)
        {
            if (kb == null) throw new ArgumentNullException(nameof(kb));
            // If facts or its GlobalKeys is null the set is empty, so only offers with no required
            // key pass unless includeLocked is set.
            var keys = new HashSet<string>(facts?.GlobalKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
            return kb.Trades
                .Where(t => t.Trader == trader && t.Stack > 0 && t.Price >= 0
                            && (includeLocked || t.RequiredGlobalKey.Length == 0 || keys.Contains(t.RequiredGlobalKey)))
                .OrderBy(t => t.Item, StringComparer.Ordinal).ThenBy(t => t.Id, StringComparer.Ordinal)
                .Take(1024).ToArray();
        }

        /// <summary>
        /// Fields filled before a failing check stay in the quote; for example, an UnknownOffer
        /// quote carries only Offer, Packs and Currency. Example with Stack 10, Price 50 and 3
        /// packs: Units is 30 and Price is 150. Holding 200 coins gives Ready with 50 remaining,
        /// and holding 100 gives InsufficientCurrency.
        /// </summary>
        public static TradeQuote Buy(KnowledgeBase kb, string offer, int packs, TradeFacts facts)
        {
            if (kb == null) throw new ArgumentNullException(nameof(kb));
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            // Offer and Currency are never null in the returned quote, even when the inputs are.
            var q = new TradeQuote { Offer = offer ?? "", Packs = packs, Currency = facts.CurrencyItem ?? "" };
            if (packs < 1 || packs > MaximumPacks || facts.CurrencyHeld < 0)
            { q.Status = TradeQuoteStatus.Invalid; return q; }
            // The first trade whose Id matches exactly is used; any later duplicates are ignored.
            var o = kb.Trades.FirstOrDefault(t => t.Id == offer);
            if (o == null) { q.Status = TradeQuoteStatus.UnknownOffer; return q; }
            q.Trader = o.Trader; q.Item = o.Item; q.UnitsPerPack = o.Stack;
            // unused only receives the out value of TryGetItem; the checks need just the bool
            // result.
            q.RequiredGlobalKey = o.RequiredGlobalKey; KbItem unused;
            if (o.Stack < 1 || o.Price < 0 || !kb.TryGetItem(o.Item, out unused))
            { q.Status = TradeQuoteStatus.Invalid; return q; }
            // Widening to long before multiplying keeps the product from overflowing, since an int
            // stack times 100000 packs still fits in a long.
            q.Units = (long)o.Stack * packs; q.Price = (long)o.Price * packs;
            // The key check comes after the totals are set, so a Locked quote still reports units
            // and cost.
            if (o.RequiredGlobalKey.Length != 0 &&
                !(facts.GlobalKeys ?? Array.Empty<string>()).Contains(o.RequiredGlobalKey, StringComparer.Ordinal))
            { q.Status = TradeQuoteStatus.Locked; return q; }
            if (q.Currency.Length == 0 || !kb.TryGetItem(q.Currency, out unused))
            { q.Status = TradeQuoteStatus.CurrencyUnknown; return q; }
            if (facts.CurrencyHeld < q.Price)
            { q.Status = TradeQuoteStatus.InsufficientCurrency; return q; }
            // CurrencyRemaining is set only on a Ready quote and stays at its default otherwise.
            q.CurrencyRemaining = facts.CurrencyHeld - q.Price;
            q.Status = TradeQuoteStatus.Ready;
            return q;
        }

        /// <summary>Quotes the sale of an explicitly named, known item.</summary>
        public static TradeQuote Sell(KnowledgeBase kb, string trader, string item, int units)
        {
            if (kb == null) throw new ArgumentNullException(nameof(kb));
            KbItem i;
            // The trader is not checked and no price is quoted. A negative units value is shown as
            // 0, while the status is still Invalid.
            return new TradeQuote { Status = units < 1 || !kb.TryGetItem(item, out i)
                ? TradeQuoteStatus.Invalid : TradeQuoteStatus.Ready,
                Trader = trader ?? "", Item = item ?? "", Units = Math.Max(0L, units) };
        }
    }

    /// <summary>Static UI words in Russian and English.</summary>
    public static class TradeRuntimeTexts
    {
        /// <summary>
        /// Each entry holds a key, the Russian text and the English text. The {0}, {1} and {2}
        /// placeholders are filled by Format, and Text scans the entries in order, so the first
        /// entry with a key wins.
        /// </summary>
        public static readonly (string Key, string Russian, string English)[] All = new[]
        {
            ("trade.disabled", "Торговля отключена в настройках.", "Trading is disabled in settings."),
            ("trade.authority", "Нужен мой живой командир рядом; торговля только в одиночной игре.", "My living commander must be nearby; trade is singleplayer only."),
            ("trade.right", "Сначала отдельно разреши торговлю и назови лимит монет.", "First grant trading separately and name a coin limit."),
            ("trade.budget", "Сделка выходит за разрешённый лимит монет.", "This trade exceeds the granted coin limit."),
            ("trade.vendor", "Этот торговец рядом не загружен или недоступен.", "That trader is not loaded nearby or cannot be reached."),
            ("trade.offer", "Этот товар, цена или свободное место не подтверждены.", "The item, price, or free inventory space is not confirmed."),
            ("trade.inventory", "Изменение вещей не подтвердилось; сделка остановлена.", "The inventory change was not confirmed; trading stopped."),
            ("trade.save", "Сохранение не подтвердилось; вещи удержаны для сверки.", "Saving was not acknowledged; inventory is held for checking."),
            ("trade.receipt", "Квитанция не сохранилась; повтор сделки запрещён.", "The receipt was not saved; the trade cannot be repeated."),
            ("trade.conflict", "Вещи расходятся с журналом; нужна сверка.", "Inventory differs from the journal; it needs checking."),
            ("trade.interrupted", "Торговля прервана. Для новой сделки дай новый приказ.", "Trading was interrupted. Give a new order for another trade."),
            ("trade.expired", "Не успел подойти к торговцу; дай новый приказ.", "I did not reach the trader in time; give a new order."),
            ("trade.busy", "Сначала закончу другое поручение с вещами.", "I must finish the other inventory task first."),
            ("trade.approach", "Иду к торговцу по твоему поручению.", "I am walking to the trader as ordered."),
            ("trade.complete_hud", "Сделка сохранена; подробности в разговоре.", "Trade saved; ask me for details."),
            ("trade.hold_hud", "Торговля остановлена; подробности в разговоре.", "Trading stopped; ask me for details."),
            ("trade.accepted", "Поручение принято. Сделку ещё не совершил.", "Order accepted. The trade has not happened yet."),
            ("trade.allowed", "Торговля разрешена: общий расход до {0} монет.", "Trading granted: total spending up to {0} coins."),
            ("trade.revoked", "Право торговли отозвано.", "The trading right is revoked."),
            ("trade.cancelled", "Поручение торговли отменено.", "The trading order is cancelled."),
            ("trade.none", "Сейчас торгового поручения нет.", "There is no trading order now."),
            ("trade.bought", "Купил {0} × {1}; потратил {2} монет. Сохранено.", "Bought {0} × {1}; spent {2} coins. Saved."),
            ("trade.sold", "Продал {0} × {1}; получил {2} монет. Сохранено.", "Sold {0} × {1}; received {2} coins. Saved."),
            ("trade.permission_status", "Право: {0}; лимит {1}, потрачено {2} монет.", "Right: {0}; limit {1}, {2} coins spent."),
            ("trade.invalid", "Назови товар, торговца, количество и лимит монет; при продаже — остаток.", "Name the item, trader, amount, and coin limit; for sales, also the reserve."),
            ("trade.corrupt", "Журнал торговли не прочитан; исходные данные сохранены.", "The trade journal could not be read; original data is retained.")
        };

        public static string Key(TradeStop stop)
        {
            switch (stop)
            {
                case TradeStop.Disabled: return "trade.disabled";
                case TradeStop.Authority: return "trade.authority";
                case TradeStop.Right: return "trade.right";
                case TradeStop.Budget: return "trade.budget";
                case TradeStop.TraderUnavailable: return "trade.vendor";
                case TradeStop.Offer: return "trade.offer";
                case TradeStop.Inventory: return "trade.inventory";
                case TradeStop.Save: return "trade.save";
                case TradeStop.Receipt: return "trade.receipt";
                case TradeStop.Conflict: return "trade.conflict";
                case TradeStop.Interrupted: return "trade.interrupted";
                case TradeStop.Expired: return "trade.expired";
                case TradeStop.Busy: return "trade.busy";
                // None and any stop not listed here map to "trade.none".
                default: return "trade.none";
            }
        }

        /// <summary>
        /// An unknown key is returned unchanged, so a missing entry shows up as its raw key.
        /// </summary>
        public static string Text(string key, bool russian)
        {
            foreach (var e in All) if (e.Key == key) return russian ? e.Russian : e.English;
            return key;
        }

        /// <summary>
        /// Formats with the invariant culture so numbers look the same on every machine. Any result
        /// longer than 384 characters is replaced by the "trade.offer" text. string.Format throws
        /// if the text has more placeholders than args supplies.
        /// </summary>
        public static string Format(string key, bool russian, params object[] args)
        {
            var s = string.Format(System.Globalization.CultureInfo.InvariantCulture, Text(key, russian), args);
            return s.Length <= 384 ? s : Text("trade.offer", russian);
        }
    }
}
