/*
 * Parses typed Russian and English trade commands into TradeCommand values and renders a trader's
 * offers as one chat line. TryParse rejects oversized or multi-line text, matches the fixed
 * phrases first, then the budget grant, then buy and sell orders. Every number is range-checked
 * through Number, and ParseOrder maps trader aliases to a canonical name. TradeDialogue.Assortment
 * formats at most eight offers from TradeRules and caps the reply at 384 characters.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Altarex.Valheim.LivingCompanion.Core.Knowledge;

    /// <summary>A parsed trade chat command.</summary>
    public readonly struct TradeCommand
    {
        public readonly TradeCommandKind Kind;
        public readonly string Trader;
        public readonly string Item;
        public readonly int Amount;
        /// <summary>
        /// Reserve is the amount a sell order keeps back; it stays 0 for every other kind. Coins is
        /// the budget.
        /// </summary>
        public readonly int Reserve;
        public readonly int Coins;

        public TradeCommand(TradeCommandKind kind, string trader = "", string item = "", int amount = 0, int reserve = 0, int coins = 0)
        {
            Kind = kind;
            this.Trader = trader;
            Item = item;
            Amount = amount;
            Reserve = reserve;
            Coins = coins;
        }
    }

    /// <summary>
    /// Bounded typed-chat grammar for trade commands, in Russian and English.
    /// </summary>
    public static class TradeCommandParser
    {
        /// <summary>
        /// Matching ignores case for both Latin and Cyrillic and does not depend on the current
        /// culture.
        /// </summary>
        private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
        /// <summary>
        /// An item is one ASCII letter followed by up to 127 ASCII letters, digits or underscores.
        /// </summary>
        private const string Item = "(?<item>[A-Za-z][A-Za-z0-9_]{0,127})";
        private const string Vendor = "(?<trader>Haldor|Hildir|BogWitch|Халдор|Хальдор|Хилдир|Хильдир|Ведьма болот)";

        public static bool TryParse(string text, out TradeCommand command)
        {
            command = default;
            // The length limit is checked before trimming, so padding counts toward it.
            if (text == null || text.Length > 384)
            {
                return false;
            }

            string trimmed = text.Trim();
            // Interior newlines, carriage returns and semicolons reject the text outright.
            if (trimmed.Length == 0 || trimmed.IndexOf('\n') >= 0 || trimmed.IndexOf('\r') >= 0 || trimmed.IndexOf(';') >= 0)
            {
                return false;
            }

            // \A and \z anchor each pattern to the whole trimmed text, so words must be separated
            // by single spaces.
            if (Regex.IsMatch(trimmed, @"\A(?:запрещаю торговлю|revoke trade)\z", Options))
            {
                command = new TradeCommand(TradeCommandKind.Revoke);
                return true;
            }
            if (Regex.IsMatch(trimmed, @"\A(?:торговля статус|trade status)\z", Options))
            {
                command = new TradeCommand(TradeCommandKind.Status);
                return true;
            }
            if (Regex.IsMatch(trimmed, @"\A(?:отмени торговлю|cancel trade)\z", Options))
            {
                command = new TradeCommand(TradeCommandKind.Cancel);
                return true;
            }
            if (Regex.IsMatch(trimmed, @"\A(?:продолжай торговлю|продолжи торговлю|continue trade|resume trade)\z", Options))
            {
                command = new TradeCommand(TradeCommandKind.Resume);
                return true;
            }

            Match allow = Regex.Match(
                trimmed,
                @"\A(?:разрешаю торговлю до (?<coins>[0-9]+) монет|allow trade budget (?<coins>[0-9]+))\z",
                Options);
            // A budget outside 1..100000 falls through to the order patterns. Those cannot match
            // this text, so TryParse ends false.
            if (allow.Success && Number(allow, "coins", 1, 100000, out int coins))
            {
                command = new TradeCommand(TradeCommandKind.Allow, coins: coins);
                return true;
            }

            // Both language forms share the group names, so ParseOrder reads either one the same
            // way.
            Match buy = Regex.Match(
                trimmed,
                @"\A(?:купи " + Item + @" у " + Vendor + @" (?<amount>[0-9]+) пачк(?:а|и|у)? до (?<coins>[0-9]+) монет|"
                    + @"buy " + Item + @" from " + Vendor + @" (?<amount>[0-9]+) packs? budget (?<coins>[0-9]+))\z",
                Options);
            if (buy.Success && ParseOrder(buy, TradeCommandKind.Buy, out command))
            {
                return true;
            }

            Match sell = Regex.Match(
                trimmed,
                @"\A(?:продай " + Item + @" торговцу " + Vendor + @" (?<amount>[0-9]+) оставь (?<reserve>[0-9]+) до (?<coins>[0-9]+) монет|"
                    + @"sell " + Item + @" to " + Vendor + @" (?<amount>[0-9]+) keep (?<reserve>[0-9]+) budget (?<coins>[0-9]+))\z",
                Options);
            // When an order matches but a number is out of range, the result is false with a
            // default command.
            return sell.Success && ParseOrder(sell, TradeCommandKind.Sell, out command);
        }

        public static bool LooksLikeTrade(string text)
        {
            // True when the trimmed text starts with any trade keyword as a whole word, even if
            // the rest would not parse.
            return text != null && text.Length <= 384 &&
                Regex.IsMatch(text.Trim(), @"\A(?:купи\b|продай\b|разрешаю торговлю\b|запрещаю торговлю\b|торговля\b|отмени торговлю\b|buy\b|sell\b|allow trade\b|revoke trade\b|trade\b|cancel trade\b)", Options);
        }

        private static bool ParseOrder(Match m, TradeCommandKind kind, out TradeCommand c)
        {
            c = default;
            // An amount must be 1..100 packs and a budget 1..100000 coins.
            if (!Number(m, "amount", 1, 100, out int amount) || !Number(m, "coins", 1, 100000, out int coins))
            {
                return false;
            }
            int reserve = 0;
            // Only sell orders read a reserve, and it must be 0..1000.
            if (kind == TradeCommandKind.Sell && !Number(m, "reserve", 0, 1000, out reserve))
            {
                return false;
            }
            string rawTrader = m.Groups["trader"].Value.ToLowerInvariant();
            // Any other alias is one of the bog witch forms, because the Vendor group admits
            // nothing else.
            string trader = rawTrader == "haldor" || rawTrader == "халдор" || rawTrader == "хальдор" ? "Haldor" :
                rawTrader == "hildir" || rawTrader == "хилдир" || rawTrader == "хильдир" ? "Hildir" : "BogWitch";
            c = new TradeCommand(kind, trader, m.Groups["item"].Value, amount, reserve, coins);
            return true;
        }

        private static bool Number(Match m, string name, int min, int max, out int n)
        {
            // NumberStyles.None allows digits only. An overlong digit run overflows, so TryParse
            // returns false.
            return int.TryParse(m.Groups[name].Value, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= min && n <= max;
        }
    }

    public static class TradeDialogue
    {
        public static string Assortment(KnowledgeBase kb, string trader, TradeFacts facts = null, Func<string, string> display = null, bool russian = true)
        {
            IReadOnlyList<KbTrade> offers = TradeRules.Assortment(kb, trader, facts, false);
            if (offers.Count == 0)
            {
                return russian ? "Доступных предложений этого торговца в базе нет." : "No available offers are recorded for this trader.";
            }

            // Without a currency item from facts, the reply says the currency type is unverified.
            string currency = facts != null && facts.CurrencyItem.Length > 0 ? Name(facts.CurrencyItem) : russian ? "ед. валюты (тип не подтверждён)" : "currency units (type unverified)";
            // Only the first eight offers are listed, each as name, stack, price and currency.
            string answer = trader + ": " + string.Join("; ", offers.Take(8).Select(o => Name(o.Item) + " ×" + o.Stack.ToString(CultureInfo.InvariantCulture) + " — " + o.Price.ToString(CultureInfo.InvariantCulture) + " " + currency));
            if (offers.Count > 8)
            {
                answer += russian ? "; есть ещё предложения" : "; more offers available";
            }
            // Cutting to 383 characters plus the ellipsis keeps the reply at exactly 384.
            return answer.Length <= 384 ? answer : answer.Substring(0, 383) + "…";

            string Name(string item)
            {
                // The display callback wins when it returns non-null text. Otherwise the catalog's
                // English name is used, and the raw item id is the last fallback.
                string localized = display?.Invoke(item);
                if (localized != null)
                {
                    return localized;
                }
                return kb.TryGetItem(item, out KbItem catalog) && catalog.English.Length > 0 ? catalog.English : item;
            }
        }
    }
}
