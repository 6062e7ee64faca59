/*
 * Advances a companion's trade trip one tick at a time as a phase machine over a TradeTripRecord,
 * reaching the game only through ITradeTripPort. Step first checks trip-wide conditions: death,
 * readiness, another open order, a one-day age limit and a changed command revision. It then
 * dispatches by phase to taking goods from a chest, walking to the trader's camp, dealing line by
 * line, or walking home to the commander. Each branch returns a TradeTripTick telling the caller
 * whether to hold, yield or walk and what status to show, and it saves the record through the port
 * after state changes. Pause stores the phase to return to for Resume, while End marks the trip
 * Failed; Resume, Cancel and AfterLoad are entry points for the caller.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class TradeTripMachine
    {
        public static TradeTripTick Step(TradeTripRecord r, ITradeTripPort port)
        {
            TradeTripTick tick = new TradeTripTick();
            // A null record, a null port or a record that is not Active gives an empty tick and
            // changes nothing.
            if (r == null || port == null || !r.Active) return tick;
            // Death is checked before readiness, so a dead companion pauses even when the port is
            // not ready.
            if (port.Dead) return Pause(r, port, TradeTripStop.Dead, T(port, "tradetrip.stop.dead"));
            string reason;
            // Not being ready only holds; nothing is saved, and the check repeats next tick.
            if (!port.Ready(out reason))
                return Hold(r, tick, F(port, "tradetrip.status.wait", reason));
            string active;
            if (port.OtherOrderOpen(out active))
                return Pause(r, port, TradeTripStop.Busy, F(port, "tradetrip.stop.busy", active));
            // An age over one day (864,000,000,000 ticks at 10,000,000 ticks per second), or a
            // clock earlier than the acceptance time, ends the trip as expired instead of pausing
            // it.
            if (port.UtcTicks - r.AcceptedUtcTicks > 864000000000L || port.UtcTicks < r.AcceptedUtcTicks)
                return End(r, port, TradeTripStop.Expired, T(port, "tradetrip.stop.expired"));
            long revision = port.CommandRevision;
            // Revision -1 means the trip is unbound, so the first tick adopts the current command
            // revision and saves it. Later ticks pause as Interrupted once the revision changes.
            // Resume and AfterLoad reset the value to -1 so the trip rebinds.
            if (r.Revision < 0L) { r.Revision = revision; port.Save(r); }
            else if (revision != r.Revision)
                return Pause(r, port, TradeTripStop.Interrupted, T(port, "tradetrip.stop.interrupted"));
            if (r.Phase == TradeTripPhase.TakeFromChest) return Take(r, port, tick);
            if (r.Phase == TradeTripPhase.WalkOut) return WalkOut(r, port, tick);
            if (r.Phase == TradeTripPhase.Deal) return Deal(r, port, tick);
            // Any phase not matched above is handled as the walk home.
            return WalkHome(r, port, tick);
        }

        static TradeTripTick Take(TradeTripRecord r, ITradeTripPort port, TradeTripTick tick)
        {
            // Takes are checked in order, and only the first one the pack does not yet cover is
            // worked on; once all are covered the phase moves to WalkOut.
            foreach (TradeTripTake need in r.Takes)
            {
                int have = port.InPack(need.Item);
                if (have >= need.Need) continue;
                string name = port.Name(need.Item);
                // While a chest take is running the companion yields and leaves movement to that
                // take.
                if (port.ChestTakeRunning)
                {
                    tick.Move = TradeTripMove.Yield;
                    tick.Status = r.StatusLine = F(port, "tradetrip.status.take", need.Need - have, name);
                    return tick;
                }
                // Started still set with no take running means the previous take ended short,
                // which counts as an attempt. For example, with Need 10 and 6 in the pack, a new
                // take for 4 starts with Attempts 1; if it is still short afterwards, Attempts
                // reaches 2 and the trip pauses.
                if (need.Started) { need.Started = false; ++need.Attempts; port.Save(r); if (need.Attempts >= 2) return Pause(r, port, TradeTripStop.Chest, F(port, "tradetrip.stop.chest_short", name, have, need.Need)); }
                string reason;
                if (!port.BeginChestTake(need.Item, need.Need - have, out reason)) return Pause(r, port, TradeTripStop.Chest, F(port, "tradetrip.stop.chest", name, reason));
                // Started is saved before yielding so the next tick can tell a finished take from
                // one never begun.
                need.Started = true; port.Save(r);
                tick.Move = TradeTripMove.Yield;
                tick.Status = r.StatusLine = F(port, "tradetrip.status.take", need.Need - have, name);
                return tick;
            }
            r.Phase = TradeTripPhase.WalkOut; port.Save(r);
            return Hold(r, tick, T(port, "tradetrip.status.leave"));
        }

        /// <summary>
        /// Checks that the remaining lines can still be carried out. Each unfinished Sell item must
        /// be in the pack in full, with amounts summed per item. Pack coins plus what unfinished
        /// sales will bring must cover unfinished purchases. It returns "" with stop None when
        /// nothing is short. For example, 50 coins plus 120 from sales against a 200-coin buy gives
        /// 170 &lt; 200 and a Coins stop.
        /// </summary>
        static string Shortfall(TradeTripRecord r, ITradeTripPort port, out TradeTripStop stop)
        {
            stop = TradeTripStop.None;
            long addCoins = 0L, spendCoins = 0L;
            for (int i = Math.Max(0, r.Index); i < r.Lines.Count; ++i)
            {
                TradeTripLine line = r.Lines[i];
                if (line.Done) continue;
                if (line.Action == TradeAction.Buy) spendCoins += line.Coins;
                else addCoins += line.Coins;
            }
            foreach (var group in r.Lines.Skip(Math.Max(0, r.Index)).Where(l => !l.Done && l.Action == TradeAction.Sell)
                .GroupBy(l => l.Item, StringComparer.Ordinal))
            {
                int need = group.Sum(l => l.Amount), have = port.InPack(group.Key);
                if (have < need) { stop = TradeTripStop.Goods; return F(port, "tradetrip.stop.goods", port.Name(group.Key), have, need); }
            }
            int localCoins = port.InPack("Coins");
            if (localCoins + addCoins < spendCoins) { stop = TradeTripStop.Coins; return F(port, "tradetrip.stop.coins", localCoins + addCoins, spendCoins); }
            return "";
        }

        static TradeTripTick WalkOut(TradeTripRecord r, ITradeTripPort port, TradeTripTick tick)
        {
            TradeTripStop why;
            string shortfall = Shortfall(r, port, out why);
            // A shortfall ends the trip as failed instead of pausing, since walking out cannot fix
            // it.
            if (shortfall.Length > 0) return End(r, port, why, shortfall);
            string trader = TraderName(r, port);
            // Arrival is judged by the trader's presence, not by distance; it moves the trip to
            // Deal and clears the look timer.
            if (port.TraderNear(r.Trader))
            {
                r.Phase = TradeTripPhase.Deal; r.LookSince = -1d; port.Save(r);
                return Hold(r, tick, F(port, "tradetrip.status.arrived", CampName(r, port)));
            }
            string reason;
            // Travel is keyed by the trip Id; Refused pauses the trip, and Prepare holds until the
            // port is ready to walk.
            TradeTripTravel travel = port.Travel(r.Id, r.CampX, r.CampY, r.CampZ, out reason);
            if (travel == TradeTripTravel.Refused)
                return Pause(r, port, TradeTripStop.FarTrip, F(port, "tradetrip.stop.far", reason));
            if (travel == TradeTripTravel.Prepare)
                return Hold(r, tick, F(port, "tradetrip.status.prepare", CampName(r, port)));
            float distance = port.DistanceTo(r.CampX, r.CampY, r.CampZ);
            // Within 25 m of the camp, LookSince starts a timer on port.Now; if more than 45
            // passes without the trader being near, the trip pauses with a Trader stop. Moving
            // beyond 25 m resets the timer.
            if (distance <= 25f)
            {
                if (r.LookSince < 0d)
                    r.LookSince = port.Now;
                else if (port.Now - r.LookSince > 45d)
                    return Pause(r, port, TradeTripStop.Trader, F(port, "tradetrip.stop.trader", trader));
            }
            else r.LookSince = -1d;
            tick.Move = TradeTripMove.Walk; tick.X = r.CampX; tick.Y = r.CampY; tick.Z = r.CampZ;
            // The walk stops 6 m short of the camp point and runs while the distance is over 30 m.
            tick.Stop = 6f; tick.Run = distance > 30f;
            tick.Status = r.StatusLine = F(port, "tradetrip.status.walk", CampName(r, port), Meters(distance));
            return tick;
        }

        static TradeTripTick Deal(TradeTripRecord r, ITradeTripPort port, TradeTripTick tick)
        {
            TradeTripLine line = r.Current;
            // No current line means dealing is over, so travel ends and the trip heads home.
            if (line == null)
            {
                r.Phase = TradeTripPhase.WalkHome; port.Save(r); port.EndTravel(r.Id);
                return Hold(r, tick, T(port, "tradetrip.status.home_start"));
            }
            string name = port.Name(line.Item);
            // A non-empty RequestId means a deal was already started, possibly before a reload, so
            // its outcome is read instead of starting a second request for the same line.
            if (line.RequestId.Length > 0)
            {
                int units, coins; TradeStop stop;
                switch (port.ReadDeal(line.RequestId, out units, out coins, out stop))
                {
                    case TradeTripDeal.Completed:
                        // The actual units and coins are recorded, and the id is cleared because
                        // Validate forbids an id on a Done line. Index advances so Done stays in
                        // step with Index, as Validate requires.
                        line.Done = true; line.DoneUnits = units; line.DoneCoins = coins; line.RequestId = "";
                        if (line.Action == TradeAction.Buy) r.Spent += coins; else r.Earned += coins;
                        r.Index++;
                        port.Save(r);
                        // Only purchases are also spoken aloud; a sale shows just a status.
                        if (line.Action == TradeAction.Buy) tick.Say = F(port, "tradetrip.say.bought", units, name, coins);
                        return Hold(r, tick, F(port, line.Action == TradeAction.Buy ? "tradetrip.say.bought" : "tradetrip.status.sold", units, name, coins));
                    case TradeTripDeal.Running:
                        tick.Move = TradeTripMove.Yield;
                        tick.Status = r.StatusLine = DealStatus(r, line, port, name);
                        return tick;
                    case TradeTripDeal.Held:
                        return Hold(r, tick, T(port, "tradetrip.status.held"));
                }
                // Any other outcome falls through to here, where the stop kind picks the pause
                // reason; inventory, save, receipt and conflict stops all pause as Conflict.
                switch (stop)
                {
                    case TradeStop.Right: return Pause(r, port, TradeTripStop.Right, T(port, "tradetrip.stop.right"));
                    case TradeStop.Budget: return Pause(r, port, TradeTripStop.Budget, F(port, "tradetrip.stop.budget", line.Coins));
                    case TradeStop.Offer: return Pause(r, port, TradeTripStop.Offer, F(port, "tradetrip.stop.offer", name));
                    case TradeStop.Inventory:
                    case TradeStop.Save:
                    case TradeStop.Receipt:
                    case TradeStop.Conflict:
                        return Pause(r, port, TradeTripStop.Conflict, T(port, "tradetrip.stop.conflict"));
                }
                // A stop not listed above counts as a failed attempt: the id is cleared so the
                // next tick starts a fresh request, and the third failure pauses the trip.
                line.RequestId = ""; line.Attempts++; port.Save(r);
                if (line.Attempts >= 3) return Pause(r, port, TradeTripStop.Trader, F(port, "tradetrip.stop.deal", TraderName(r, port), name));
                return Hold(r, tick, F(port, "tradetrip.status.retry", name));
            }
            // Before a new request the trader must still be near; otherwise the trip goes back to
            // WalkOut.
            if (!port.TraderNear(r.Trader))
            {
                r.Phase = TradeTripPhase.WalkOut; port.Save(r);
                return Hold(r, tick, F(port, "tradetrip.status.prepare", CampName(r, port)));
            }
            int gold, limit;
            if (!port.TradeRight(out gold, out limit))
                return Pause(r, port, TradeTripStop.Right, T(port, "tradetrip.stop.right"));
            if (line.Action == TradeAction.Sell)
            {
                if (port.SellableUnits(line.Item) < line.Amount)
                    return Pause(r, port, TradeTripStop.SellForbidden, F(port, "tradetrip.stop.sell", name));
                // Missing goods end the trip, while an unsellable item or a limit breach only
                // pauses it.
                if (port.InPack(line.Item) < line.Amount)
                    return End(r, port, TradeTripStop.Goods, F(port, "tradetrip.stop.goods", name, port.InPack(line.Item), line.Amount));
                if (line.Coins > limit)
                    return Pause(r, port, TradeTripStop.Budget, F(port, "tradetrip.stop.budget", line.Coins));
            }
            else
            {
                // A buy needs both the trade-right gold and limit values, and the coins in the
                // pack, to cover the line's price.
                if (gold < line.Coins || limit < line.Coins)
                    return Pause(r, port, TradeTripStop.Budget, F(port, "tradetrip.stop.budget", line.Coins));
                int local = port.InPack("Coins");
                if (local < line.Coins)
                    return End(r, port, TradeTripStop.Coins, F(port, "tradetrip.stop.coins", local, line.Coins));
            }
            // The new id is saved before BeginDeal. A restart after the request was sent then
            // finds the id and reads its outcome instead of sending again. A malformed id or a
            // failed save drops the id and holds, so the request is retried next tick.
            line.RequestId = port.NewId();
            if (!TradeExecutionRules.Id(line.RequestId) || !port.Save(r))
            {
                line.RequestId = "";
                return Hold(r, tick, T(port, "tradetrip.status.saving"));
            }
            if (!port.BeginDeal(r, line))
            {
                // A refused start is counted like a failed deal, with the same limit of three
                // attempts.
                line.RequestId = ""; line.Attempts++; port.Save(r);
                if (line.Attempts >= 3) return Pause(r, port, TradeTripStop.Trader, F(port, "tradetrip.stop.deal", TraderName(r, port), name));
                return Hold(r, tick, F(port, "tradetrip.status.retry", name));
            }
            tick.Move = TradeTripMove.Yield;
            tick.Status = r.StatusLine = DealStatus(r, line, port, name);
            return tick;
        }

        static TradeTripTick WalkHome(TradeTripRecord r, ITradeTripPort port, TradeTripTick tick)
        {
            float x, y, z;
            if (!port.CommanderPoint(out x, out y, out z))
                return Hold(r, tick, T(port, "tradetrip.status.home_wait"));
            float distance = port.DistanceTo(x, y, z);
            // Within 12 m of the commander the trip is Done, and the report becomes the saved
            // Detail, the spoken line and the status.
            if (distance <= 12f)
            {
                r.Phase = TradeTripPhase.Done; r.Stop = TradeTripStop.None;
                r.Detail = Report(r, port); port.Save(r); port.EndTravel(r.Id);
                tick.Say = r.Detail; tick.Status = r.StatusLine = r.Detail;
                return tick;
            }
            tick.Move = TradeTripMove.Walk; tick.X = x; tick.Y = y; tick.Z = z;
            // The walk stops 4 m short and runs while the distance is over 20 m.
            tick.Stop = 4f; tick.Run = distance > 20f;
            tick.Status = r.StatusLine = F(port, "tradetrip.status.home", Meters(distance));
            return tick;
        }

        /// <summary>
        /// Builds the end-of-trip summary from the units of the last completed Buy (0 if none) and
        /// completed sales. Sales are grouped by item with DoneUnits summed, for example "3×
        /// «name»", and listed with Earned. It also reports Spent, the pack's current coins and the
        /// first out value of TradeRight.
        /// </summary>
        public static string Report(TradeTripRecord r, ITradeTripPort port)
        {
            TradeTripLine buy = r.Lines.LastOrDefault(l => l.Action == TradeAction.Buy && l.Done);
            List<string> sold = r.Lines.Where(l => l.Action == TradeAction.Sell && l.Done).GroupBy(l => l.Item, StringComparer.Ordinal)
                .Select(g => g.Sum(l => l.DoneUnits).ToString(CultureInfo.InvariantCulture) + "× «" + port.Name(g.Key) + "»").ToList();
            string soldText = sold.Count == 0 ? "" : F(port, "tradetrip.done.sold", string.Join(", ", sold), r.Earned);
            int trader, camp; port.TradeRight(out trader, out camp);
            return F(port, "tradetrip.done", buy == null ? 0 : buy.DoneUnits, port.Name(r.Item), TraderName(r, port), r.Spent, soldText, port.InPack("Coins"), trader);
        }

        public static bool Resume(TradeTripRecord r, ITradeTripPort port)
        {
            // Only a Paused trip can resume. It returns to the stored phase if that is one of the
            // four working phases, and otherwise to WalkOut.
            if (r == null || r.Phase != TradeTripPhase.Paused) return false;
            r.Phase = r.Resume == TradeTripPhase.TakeFromChest || r.Resume == TradeTripPhase.WalkOut ||
                r.Resume == TradeTripPhase.Deal || r.Resume == TradeTripPhase.WalkHome ? r.Resume : TradeTripPhase.WalkOut;
            // Revision -1 makes the next Step rebind to the current command revision. Take and
            // current-line attempts are reset, so the pause limits count afresh.
            r.Stop = TradeTripStop.None; r.Detail = ""; r.Revision = -1L; r.LookSince = -1d;
            foreach (TradeTripTake take in r.Takes) { take.Attempts = 0; take.Started = false; }
            if (r.Current != null) r.Current.Attempts = 0;
            return port.Save(r);
        }

        public static bool Cancel(TradeTripRecord r, ITradeTripPort port)
        {
            if (r == null || !r.Open) return false;
            // A running chest take is cancelled and travel ended before the record is marked
            // Cancelled; the result is whether the save succeeded.
            if (r.Phase == TradeTripPhase.TakeFromChest && port.ChestTakeRunning) port.CancelChestTake();
            port.EndTravel(r.Id); r.Phase = TradeTripPhase.Cancelled; r.Stop = TradeTripStop.Cancelled; r.Detail = T(port, "tradetrip.cancelled");
            return port.Save(r);
        }

        public static bool AfterLoad(TradeTripRecord r)
        {
            if (r == null || !r.Active) return false;
            // Clearing Started means a take interrupted by the reload is started again instead of
            // being counted as a failed attempt. This method does not save.
            foreach (TradeTripTake take in r.Takes) take.Started = false;
            r.Revision = -1L; r.LookSince = -1d;
            return true;
        }

        public static string Status(TradeTripRecord r, ITradeTripPort port)
        {
            if (r == null || r.Phase == TradeTripPhase.None) return T(port, "tradetrip.none");
            if (r.Active)
            {
                // An active trip shows its last status line, or a plan text before any tick has
                // set one.
                if (r.StatusLine.Length > 0) return r.StatusLine;
                return F(port, "tradetrip.status.plan", port.Name(r.Item), TraderName(r, port));
            }
            // A paused trip adds the hint text to its stored Detail.
            if (r.Phase == TradeTripPhase.Paused) return r.Detail + T(port, "tradetrip.hint");
            return r.Detail.Length > 0 ? r.Detail : T(port, "tradetrip.none");
        }

        static TradeTripTick Pause(TradeTripRecord r, ITradeTripPort port, TradeTripStop stop, string text)
        {
            if (r.Phase == TradeTripPhase.TakeFromChest && port.ChestTakeRunning) port.CancelChestTake();
            // Resume records the phase to return to. The look timer is cleared, travel is ended
            // and the record is saved.
            r.Resume = r.Phase; r.Phase = TradeTripPhase.Paused; r.Stop = stop; r.Detail = Clip(text); r.LookSince = -1d;
            port.EndTravel(r.Id); port.Save(r);
            return new TradeTripTick { Say = r.Detail + T(port, "tradetrip.hint"), Status = r.StatusLine = r.Detail };
        }

        static TradeTripTick End(TradeTripRecord r, ITradeTripPort port, TradeTripStop stop, string text)
        {
            if (r.Phase == TradeTripPhase.TakeFromChest && port.ChestTakeRunning) port.CancelChestTake();
            // Unlike Pause, no Resume phase is stored and no hint is added, so a failed trip
            // cannot be resumed.
            r.Phase = TradeTripPhase.Failed; r.Stop = stop; r.Detail = Clip(text); r.LookSince = -1d;
            port.EndTravel(r.Id); port.Save(r);
            return new TradeTripTick { Say = r.Detail, Status = r.StatusLine = r.Detail };
        }

        static TradeTripTick Hold(TradeTripRecord r, TradeTripTick tick, string status)
        {
            tick.Move = TradeTripMove.Hold; tick.Status = r.StatusLine = status; return tick;
        }

        static string DealStatus(TradeTripRecord r, TradeTripLine line, ITradeTripPort port, string name)
        {
            // Sell status shows the line's position, Index + 1, out of Lines.Count.
            if (line.Action == TradeAction.Sell) return F(port, "tradetrip.status.sell", line.Amount, name, r.Index + 1, r.Lines.Count);
            return F(port, "tradetrip.status.buy", name, line.Coins);
        }

        static string TraderName(TradeTripRecord r, ITradeTripPort port)
        {
            // Uses the catalog name in the port's language, falling back to the raw trader id when
            // the catalog has no entry.
            return TraderCatalog.Get(r.Trader)?.Name(port.Russian) ?? r.Trader;
        }

        static string CampName(TradeTripRecord r, ITradeTripPort port)
        {
            return TraderCatalog.Get(r.Trader)?.CampName(port.Russian) ?? r.Camp;
        }

        static string Meters(float value)
        {
            // NaN or infinite distances show as "?"; other values are rounded to whole meters.
            if (float.IsNaN(value) || float.IsInfinity(value)) return "?";
            return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        }

        static string Clip(string text)
        {
            if (text == null) return "";
            // 383 characters plus the ellipsis make 384, the Detail limit in the codec's Validate.
            return text.Length > 384 ? text.Substring(0, 383) + "…" : text;
        }

        static string T(ITradeTripPort port, string key)
        {
            // Any exception from the port's text lookup falls back to TradeTripTexts.
            try { return port.Text(key); }
            catch (Exception) { return TradeTripTexts.Text(key, true); }
        }

        static string F(ITradeTripPort port, string key, params object[] args)
        {
            string pattern = T(port, key);
            // A pattern whose placeholders don't fit the arguments is returned unformatted instead
            // of throwing.
            try { return string.Format(CultureInfo.InvariantCulture, pattern, args); }
            catch (FormatException) { return pattern; }
        }
    }
}
