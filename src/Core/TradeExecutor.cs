/*
 * Drives one trade request through a journaled state machine on a shared TradeState that every
 * method mutates in place. Grant and Revoke set the spending right, Begin or BeginErrand open a
 * request, Step is called repeatedly to approach, prepare, apply and finish, and Recover settles a
 * trade left with a pending plan. Each state change is persisted through Save, and several callers
 * put back the fields they changed when Save fails. The inventory is saved as a rollback point
 * before the exchange, and the new inventory and a receipt are saved after it, so Recover can tell
 * a finished exchange from one that never happened.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Runs one journaled trade at a time: every phase change is saved before the next step,
/// and a failed exchange is rolled back to the saved inventory.</summary>
public static class TradeExecutor
{
    /// <summary>
    /// A save counts only if the write succeeds and the journal read back equals the encoded text;
    /// any exception becomes false, so callers never see a throw from encoding or I/O.
    /// </summary>
    public static bool Save(TradeState s, ITradeExecutionPort port)
    {
        try
        {
            var encoded = TradeExecutionCodec.Encode(s);
            return port.WriteJournal(encoded) && TradeExecutionRules.Same(encoded, port.ReadJournal());
        }
        catch { return false; }
    }
    /// <summary>
    /// Requires the granting authority check, no active trade, no held inventory and a limit from 1
    /// to 100,000 coins, and resets Spent to 0; on a failed save the four fields are restored from
    /// the tuple so memory matches the journal.
    /// </summary>
    public static bool Grant(TradeState s, ITradeExecutionPort port, int coinLimit)
    {
        var a = port.Authority;
        if (!TradeExecutionRules.AuthorityAllowed(s, a, true) || s.Active || s.InventoryHeld || coinLimit < 1 || coinLimit > 100_000) return false;
        var old = (s.RightAuthor, s.Allowed, s.CoinLimit, s.Spent); s.RightAuthor = a.Commander; s.Allowed = true; s.CoinLimit = coinLimit; s.Spent = 0;
        if (Save(s, port)) return true; (s.RightAuthor, s.Allowed, s.CoinLimit, s.Spent) = old; return false;
    }
    /// <summary>
    /// An active trade is paused with the Right stop; a failed save still leaves the change in
    /// memory and returns false.
    /// </summary>
    public static bool Revoke(TradeState s, ITradeExecutionPort port)
    {
        if (!TradeExecutionRules.AuthorityAllowed(s, port.Authority, true)) return false;
        s.Allowed = false;
        if (s.Active) { s.Phase = TradePhase.Paused; s.Stop = TradeStop.Right; }
        return Save(s, port);
    }
    /// <summary>
    /// Begin uses the granting (true) authority check, BeginErrand uses the non-granting check plus
    /// the errand's own permission, and both then share Open.
    /// </summary>
    public static bool Begin(TradeState s, ITradeExecutionPort port, TradeRequest r)
    {
        var a = port.Authority; return TradeExecutionRules.AuthorityAllowed(s, a, true) && Open(s, port, r, a);
    }
    public static bool BeginErrand(TradeState s, ITradeExecutionPort port, TradeRequest r, TradeErrand errand)
    {
        var a = port.Authority;
        return TradeExecutionRules.AuthorityAllowed(s, a, false) && TradeExecutionRules.ErrandAllows(errand, a, r) && Open(s, port, r, a);
    }
    /// <summary>
    /// Refuses a request whose author, owner or command revision differ from the current authority,
    /// or whose accepted time is in the future or more than 50,000,000 ticks (5 seconds) old. It
    /// also refuses when the history already holds 32 entries or already contains this request id.
    /// </summary>
    private static bool Open(TradeState s, ITradeExecutionPort port, TradeRequest r, TradeAuthority a)
    {
        if (!TradeExecutionRules.RequestValid(r) || r.Author != a.Commander || r.Owner != a.Owner || r.CommandRevision != a.CommandRevision
            || r.AcceptedUtcTicks > a.NowUtcTicks || a.NowUtcTicks-r.AcceptedUtcTicks > 50_000_000 || !TradeExecutionRules.RightAllows(s, r)
            || s.Active || s.InventoryHeld || port.ForeignInventoryHeld || !port.Observe(r).Usable || s.History.Count>=32) return false;
        foreach (var old in s.History) if (old.RequestId==r.Id) return false;
        // The previous request, phase, stop and receipt are kept so a failed save can put them all
        // back.
        var before = s.Request; var phase = s.Phase; var stop = s.Stop; var receipt = s.Receipt;
        s.Request = r; s.Phase = TradePhase.Approaching; s.Stop = TradeStop.None; s.Receipt = null;
        if (Save(s, port)) return true; s.Request = before; s.Phase = phase; s.Stop = stop; s.Receipt = receipt; return false;
    }
    /// <summary>
    /// A pending plan means the exchange may already have been applied, so it goes to Recover
    /// before any other check.
    /// </summary>
    public static TradeOutcome Step(TradeState s, ITradeExecutionPort port)
    {
        if (s.Pending != null) return Recover(s, port);
        if (!s.Active || s.Request == null) return TradeOutcome.None;
        var r = s.Request; var a = port.Authority;
        if (!TradeExecutionRules.AuthorityAllowed(s, a, false) || r.Author!=a.Commander || r.Owner!=a.Owner) return Pause(s, port, TradeStop.Authority);
        if (a.CommandRevision != r.CommandRevision) return Pause(s, port, TradeStop.Interrupted);
        // Expiry is 1,800,000,000 ticks, three minutes after acceptance; a clock earlier than
        // acceptance also expires the trade.
        if (a.NowUtcTicks < r.AcceptedUtcTicks || a.NowUtcTicks-r.AcceptedUtcTicks > 1_800_000_000) return Pause(s, port, TradeStop.Expired);
        if (!TradeExecutionRules.RightAllows(s, r)) return Pause(s, port, TradeStop.Right);
        if (port.ForeignInventoryHeld) return Pause(s, port, TradeStop.Busy);
        var m = port.Observe(r);
        if (!m.Usable) return Pause(s, port, TradeStop.TraderUnavailable);
        // Out of range returns Approach without changing or saving state.
        if (!m.InRange) return TradeOutcome.Approach;
        if (!m.CanTransact) return Pause(s, port, TradeStop.TraderUnavailable);
        // Each preparation gets a fresh GUID, formatted without dashes, as its operation id.
        if (!port.TryPrepare(r, Guid.NewGuid().ToString("N"), out var p) || !TradeExecutionRules.PlanValid(r,p))
            return Pause(s, port, TradeStop.Offer);
        if (!TradeExecutionRules.BudgetAllows(s,r,p)) return Pause(s, port, TradeStop.Budget);
        // The inventory must still be the one the plan was made from; it is saved as the rollback point.
        if (!Matches(port, r, p, false) || !port.SaveInventory(p.Before) || !port.SavedInventoryMatches(p.Before)) return Pause(s, port, TradeStop.Inventory);
        // The plan is journaled as Prepared before anything is applied, so after a crash Recover
        // finds Pending set.
        s.Pending = p; s.Phase = TradePhase.Prepared;
        if (!Save(s, port)) return Hold(s, port, TradeStop.Save);
        // Authority is checked again immediately before the exchange is applied.
        a = port.Authority;
        // From here on a saved plan exists, so a failed re-check goes to Hold (Conflict) rather
        // than Pause.
        if (!TradeExecutionRules.AuthorityAllowed(s,a,false) || a.Commander!=r.Author || a.Owner!=r.Owner || a.CommandRevision!=r.CommandRevision
            || !TradeExecutionRules.RightAllows(s,r) || port.ForeignInventoryHeld || !port.Observe(r).CanTransact
            || !Matches(port,r,p,false)) return Hold(s, port, TradeStop.Authority);
        bool applied;
        try { applied = port.TryApply(r, p); }
        catch { applied = false; }
        if (!applied || !Matches(port,r,p,true))
        {
            bool rolled;
            try
            {
                // Rollback succeeds only if the restore works, the live inventory matches the
                // before snapshot again and that snapshot is saved and verified.
                rolled = port.TryRestoreBefore(p) && Matches(port,r,p,false) && port.SaveInventory(p.Before) && port.SavedInventoryMatches(p.Before);
            }
            catch { rolled = false; }
            if (!rolled) return Hold(s, port, TradeStop.Conflict);
            s.Pending = null; s.Phase = TradePhase.Paused; s.Stop = TradeStop.Inventory;
            // If the save fails, Pending is put back so memory still shows the plan the journal
            // holds.
            if (!Save(s, port)) { s.Pending = p; return Hold(s, port, TradeStop.Save); }
            return TradeOutcome.RolledBack;
        }
        // The saved after-inventory and the receipt are exactly what Recover checks to treat the
        // exchange as done.
        if (!port.SaveInventory(p.After) || !port.SavedInventoryMatches(p.After)) return Hold(s, port, TradeStop.Save);
        if (!port.WriteReceipt(p.Operation) || port.ReadReceipt()!=p.Operation) return Hold(s, port, TradeStop.Receipt);
        return Finish(s, port, r, p, false);
    }
    /// <summary>
    /// Live inventory, saved inventory and receipt all matching the after state finish the trade as
    /// Recovered; all matching the before state with no receipt means the exchange never happened,
    /// so the trade pauses as Interrupted; any mix is a Conflict. An invalid request or plan, or a
    /// failed authority check, returns Held without saving.
    /// </summary>
    public static TradeOutcome Recover(TradeState s, ITradeExecutionPort port)
    {
        var p = s.Pending; var r = s.Request; var a = port.Authority;
        if (p==null || r==null || !TradeExecutionRules.RequestValid(r) || !TradeExecutionRules.PlanValid(r,p)) return TradeOutcome.Held;
        if (!TradeExecutionRules.AuthorityAllowed(s,a,false) || r.Author!=a.Commander || r.Owner!=a.Owner || port.ForeignInventoryHeld) return TradeOutcome.Held;
        if (Matches(port,r,p,true) && port.SavedInventoryMatches(p.After) && port.ReadReceipt()==p.Operation) return Finish(s, port, r, p, true);
        if (Matches(port,r,p,false) && port.SavedInventoryMatches(p.Before) && port.ReadReceipt()!=p.Operation)
        {
            s.Pending = null; s.Phase = TradePhase.Paused; s.Stop = TradeStop.Interrupted;
            if (Save(s, port)) return TradeOutcome.Paused;
            s.Pending = p;
        }
        return Hold(s, port, TradeStop.Conflict);
    }
    /// <summary>
    /// A pending plan is resolved first; if InventoryHeld is still true afterwards, cancelling is
    /// refused.
    /// </summary>
    public static bool Cancel(TradeState s, ITradeExecutionPort port)
    {
        if (!TradeExecutionRules.AuthorityAllowed(s, port.Authority, true)) return false;
        if (s.Pending != null) _ = Recover(s, port);
        if (s.InventoryHeld) return false;
        s.Phase = TradePhase.Cancelled; s.Stop = TradeStop.Interrupted; return Save(s, port);
    }
    /// <summary>
    /// An inactive state needs no save and reports success.
    /// </summary>
    public static bool PauseAfterLoad(TradeState s, ITradeExecutionPort port)
    {
        if (!s.Active) return true;
        s.Phase = TradePhase.Paused; s.Stop = TradeStop.Interrupted; return Save(s, port);
    }
    /// <summary>
    /// Compares the whole inventory snapshot plus the item count and coin count against the plan's
    /// before or after values.
    /// </summary>
    private static bool Matches(ITradeExecutionPort port, TradeRequest r, TradePrepared p, bool after)
    {
        return port.InventoryMatches(after ? p.After : p.Before)
            && port.Count(r.Item) == (after ? p.ItemAfter : p.ItemBefore)
            && port.Count(p.Currency) == (after ? p.CoinsAfter : p.CoinsBefore);
    }
    /// <summary>
    /// Buying adds the plan's coins to Spent with checked arithmetic, so an overflow throws. If the
    /// save fails, the receipt, Spent and Pending are undone and the state returns to Prepared with
    /// a Save stop, without saving again.
    /// </summary>
    private static TradeOutcome Finish(TradeState s, ITradeExecutionPort port, TradeRequest r, TradePrepared p, bool recovered)
    {
        if (!Matches(port,r,p,true) || !port.SavedInventoryMatches(p.After) || port.ReadReceipt()!=p.Operation) return Hold(s, port, TradeStop.Receipt);
        int oldSpent = s.Spent;
        if (r.Action == TradeAction.Buy) s.Spent = checked(s.Spent + p.Coins);
        s.Receipt = new TradeReceipt(r, p); s.AddReceipt(s.Receipt); s.Pending = null;
        s.Phase = TradePhase.Completed; s.Stop = TradeStop.None;
        if (Save(s, port)) return recovered ? TradeOutcome.Recovered : TradeOutcome.Completed;
        s.RemoveLastReceipt(); s.Spent = oldSpent; s.Receipt = null; s.Pending = p;
        s.Phase = TradePhase.Prepared; s.Stop = TradeStop.Save;
        return TradeOutcome.Held;
    }
    /// <summary>
    /// Returns Paused only when the pause was saved, otherwise Held.
    /// </summary>
    private static TradeOutcome Pause(TradeState s, ITradeExecutionPort port, TradeStop stop)
    { s.Phase = TradePhase.Paused; s.Stop = stop; return Save(s,port) ? TradeOutcome.Paused : TradeOutcome.Held; }
    /// <summary>
    /// The save result is ignored; the outcome is Held either way.
    /// </summary>
    private static TradeOutcome Hold(TradeState s, ITradeExecutionPort port, TradeStop stop)
    { s.Phase = TradePhase.Conflict; s.Stop = stop; _ = Save(s, port); return TradeOutcome.Held; }
}
