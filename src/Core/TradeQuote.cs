/*
 * Two plain data holders: TradeFacts holds the currency held, its item and the world keys that are
 * set, and TradeQuote holds the outcome of pricing a purchase in packs, units, price, remaining
 * currency and any required key.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class TradeFacts
    {
        public long CurrencyHeld;
        public string CurrencyItem = "";
        public IReadOnlyCollection<string> GlobalKeys = new string[0];
    }

    public sealed class TradeQuote
    {
        public TradeQuoteStatus Status;
        public int Packs;
        public int UnitsPerPack;
        public long Units;
        public long Price;
        public long CurrencyRemaining;
        public string Offer = "";
        public string Trader = "";
        public string Item = "";
        public string Currency = "";
        public string RequiredGlobalKey = "";
    }
}
