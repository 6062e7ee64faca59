/*
 * Turns one confirmed trade goal plan into a durable trip record and links each of its lines to
 * the trade executor. Accept validates the plan and the origin facts, splits every sale into sell
 * lines capped by the coin limit, adds one final buy line, and lists what must be taken from a
 * chest. Request builds the executor request for one line, and Errand summarises the trip.
 * ReadDeal reads a line's outcome back from TradeState by its request id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class TradeTripRules
    {
        /// <summary>
        /// Accept returns TooBig when a trip needs more lines or takes than these limits allow.
        /// </summary>
        public const int MaximumLines = 16;
        public const int MaximumTakes = 8;
        public const int RetryAttempts = 3;
        public const int ChestAttempts = 2;
        public const float CampMeters = 25f;
        public const float WalkStop = 6f;
        public const float HomeMeters = 12f;
        public const double TraderLookSeconds = 45.0;

        /// <summary>Builds the trip's lines from one confirmed plan.
        /// Each sell line is capped so that its coins stay within the coin limit.</summary>
        public static TradeTripStart Accept(TradeGoalPlan plan, TradeTripOrigin origin, out TradeTripRecord record)
        {
            // record stays null on every refusal except LimitTooSmall, which returns the partial
            // record with Detail naming the item.
            record = null;
            if (plan == null || origin == null || !plan.Executable || plan.Trader == null || plan.Offer == null)
                return TradeTripStart.NotReady;
            // Packs are capped at 100 and the price at 100000 here, which is tighter than
            // TradeRules.MaximumPacks.
            if (plan.Price < 1 || plan.Packs < 1 || plan.Packs > 100 || plan.Price > 100000
                || !TradeExecutionRules.Id(origin.Id) || origin.Author == 0 || origin.World == 0
                || string.IsNullOrEmpty(origin.Npc) || origin.AcceptedUtcTicks <= 0
                || !TradeExecutionRules.Trader(plan.Trader.Id) || !TradeExecutionRules.Identifier(plan.Item))
                return TradeTripStart.Invalid;
            // The price must fit both the budget still left and the coin limit of the grant.
            if (!origin.TradeAllowed || origin.BudgetLeft < plan.Price || origin.CoinLimit < plan.Price)
                return TradeTripStart.NeedsGrant;
            if (!origin.CampKnown || !Finite(origin.CampX, origin.CampY, origin.CampZ)
                || !Finite(origin.HomeX, origin.HomeY, origin.HomeZ))
                return TradeTripStart.UnknownPlace;

            // Units is clamped to the range 1 to 1000.
            var r = new TradeTripRecord
            {
                Id = origin.Id, World = origin.World, Npc = origin.Npc, Author = origin.Author,
                AcceptedUtcTicks = origin.AcceptedUtcTicks, Trader = plan.Trader.Id, Camp = plan.Trader.Camp,
                Item = plan.Item, Units = Math.Min(1000, Math.Max(1, plan.Units)), Price = plan.Price,
                PackCoins = plan.Coins.FromPack + plan.Coins.FromChest,
                CampX = origin.CampX, CampY = origin.CampY, CampZ = origin.CampZ,
                HomeX = origin.HomeX, HomeY = origin.HomeY, HomeZ = origin.HomeZ,
            };
            foreach (var s in plan.Coins.Sales)
            {
                var value = TradeValuables.ValueOf(s.Item);
                if (value < 1 || s.Units < 1 || !TradeExecutionRules.Identifier(s.Item)) return TradeTripStart.Invalid;
                // Caps each sell line so its coins never exceed CoinLimit, and at most 100 units
                // per line. Example with CoinLimit 250, value 30 and 20 units: per is 8, giving
                // lines of 8, 8 and 4 units worth 240, 240 and 120 coins.
                var per = Math.Min(100, origin.CoinLimit / value);
                // An item worth more than the whole coin limit gives per 0, so not even one unit
                // could be sold.
                if (per < 1) { r.Detail = s.Item; record = r; return TradeTripStart.LimitTooSmall; }
                for (int left = s.Units; left > 0;)
                {
                    int one = Math.Min(per, left); left -= one;
                    r.Lines.Add(new TradeTripLine { Action = TradeAction.Sell, Item = s.Item,
                        Amount = one, Units = one, Coins = one * value });
                }
            }
            // The buy line always comes after every sell line, and its coins equal the plan price.
            r.Lines.Add(new TradeTripLine { Action = TradeAction.Buy, Item = plan.Item, Amount = plan.Packs,
                Units = Math.Min(1000, Math.Max(1, plan.Packs * Math.Max(1, plan.Offer.Stack))), Coins = plan.Price });
            // Counted only after every line is built, including the buy line.
            if (r.Lines.Count > MaximumLines) return TradeTripStart.TooBig;

            // Coins from the chest, and sold items not already in the pack, are taken before leaving.
            if (plan.Coins.FromChest > 0) r.Takes.Add(new TradeTripTake { Item = "Coins", Need = r.PackCoins });
            // Several sales of one item become one take for their combined units. A take is added
            // only when the pack holds fewer than that total, and its Need is the total, not the
            // shortfall.
            foreach (var g in plan.Coins.Sales.GroupBy(s => s.Item, StringComparer.Ordinal))
            {
                var total = g.Sum(s => s.Units);
                if (origin.InPack(g.Key) < total) r.Takes.Add(new TradeTripTake { Item = g.Key, Need = total });
            }
            if (r.Takes.Count > MaximumTakes) return TradeTripStart.TooBig;

            // Without takes the trip starts walking straight away.
            r.Phase = r.Takes.Count > 0 ? TradeTripPhase.TakeFromChest : TradeTripPhase.WalkOut;
            record = r;
            return TradeTripStart.Started;
        }

        /// <summary>
        /// A sell keeps held minus the amount sold as a reserve, never below 0; for example,
        /// holding 30 and selling 8 keeps 22. A buy passes 0.
        /// </summary>
        public static TradeRequest Request(TradeTripRecord trip, TradeTripLine line, TradeAuthority a, int held)
        {
            return new TradeRequest(line.RequestId, trip.Author, a.Owner, a.CommandRevision, a.NowUtcTicks,
                line.Action, trip.Trader, line.Item, line.Amount,
                line.Action == TradeAction.Sell ? Math.Max(0, held - line.Amount) : 0, line.Coins);
        }

        public static TradeErrand Errand(TradeTripRecord trip)
        {
            // The errand value is the largest single line's coins, or the price when there are no
            // lines, and at least 1.
            return new TradeErrand(trip.Id, trip.Author, trip.AcceptedUtcTicks,
                Math.Max(1, trip.Lines.Count == 0 ? trip.Price : trip.Lines.Max(l => l.Coins)));
        }

        /// <summary>History first, current state second: a receipt for the request
        /// means the deal is completed.</summary>
        public static TradeTripDeal ReadDeal(TradeState s, string requestId, out int units, out int coins, out TradeStop stop)
        {
            units = coins = 0; stop = TradeStop.None;
            if (s == null || string.IsNullOrEmpty(requestId)) return TradeTripDeal.Unknown;
            foreach (var r in s.History)
                if (r.RequestId == requestId) { units = r.Units; coins = r.Coins; return TradeTripDeal.Completed; }
            // A request that has no receipt and is no longer the current request reads as Unknown.
            if (s.Request == null || s.Request.Id != requestId) return TradeTripDeal.Unknown;
            // Held is checked before Active, so a request that is held reports Held even while it
            // is still active.
            if (s.InventoryHeld) return TradeTripDeal.Held;
            if (s.Active) return TradeTripDeal.Running;
            stop = s.Stop;
            return TradeTripDeal.Stopped;
        }

        /// <summary>
        /// Each axis must be neither NaN nor positive or negative infinity.
        /// </summary>
        public static bool Finite(float x, float y, float z)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(y) && !float.IsInfinity(y)
                && !float.IsNaN(z) && !float.IsInfinity(z);
        }
    }
}
