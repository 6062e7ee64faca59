/*
 * Drives one CharcoalOrder through planning, feeding a kiln, gathering its input, collecting the
 * output and storing it in chests. Step is called repeatedly with the elapsed time and returns a
 * CharcoalAction naming the next thing to do; it does not carry out the action. The caller then
 * reports the outcome through Fed, Collected, Reconcile, Gathered, Stored or Fail, which update
 * the order's ledger and phase. A KilnTicket on the order tracks the single batch sitting in a
 * kiln. Made + Outstanding + Lost must stay equal to Fed throughout. Changes set Dirty so the
 * caller knows the order needs saving.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class CharcoalLoop
    {
        public CharcoalOrder Order { get; }

        /// <summary>
        /// Set by the methods that change the order; nothing here clears it, so the caller resets
        /// it after saving.
        /// </summary>
        public bool Dirty { get; set; }

        /// <summary>
        /// Passed to ChooseInput when deciding what the kiln is fed.
        /// </summary>
        public bool AllowRefined { get; set; }

        public CharcoalLoop(CharcoalOrder order)
        {
            Order = order ?? throw new ArgumentNullException(nameof(order));
        }

        /// <summary>
        /// Wanted is clamped to 1 to 200, so 500 becomes 200 and 0 becomes 1; a null or empty
        /// output falls back to Coal.
        /// </summary>
        public static CharcoalOrder NewOrder(string id, string npc, long world, long owner, int wanted, string output = "Coal")
        {
            return new CharcoalOrder
            {
                Id = id,
                Npc = npc,
                World = world,
                Owner = owner,
                Wanted = Math.Max(1, Math.Min(200, wanted)),
                Output = string.IsNullOrEmpty(output) ? "Coal" : output,
                Phase = CharcoalPhase.Planning,
                CreatedTicks = DateTime.UtcNow.Ticks
            };
        }

        /// <summary>
        /// The checks run in priority order: finished or idle phases, blocked, a bad dt, a broken
        /// ledger, then availability, danger and busy. After that come the time budget, an open
        /// ticket, storing, finishing and the batch cap, before feeding or gathering.
        /// </summary>
        public CharcoalAction Step(ICharcoalWorld world, float dt, bool idle)
        {
            var o = Order;

            if (o.Phase == CharcoalPhase.Done)
                return new CharcoalAction(CharcoalActionKind.Finished);
            if (o.Phase == CharcoalPhase.Cancelled || o.Phase == CharcoalPhase.None)
                return new CharcoalAction(CharcoalActionKind.None);

            // A blocked order keeps reporting its block on every step until Resume or Answered
            // clears it.
            if (o.Phase == CharcoalPhase.Blocked)
                return new CharcoalAction(CharcoalActionKind.Blocked, block: o.Block, reason: "blocked");

            // A step that is negative, non-finite or longer than five seconds is turned into a
            // wait, so it is never added to the time budget.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0 || dt > 5f)
                return Wait("bad step");

            // A ledger that does not balance blocks at once, before any further action can make it
            // worse.
            if (!o.Conserved)
                return Block(CharcoalBlock.Inconsistent, "the ledger does not add up");

            // These conditions wait rather than block, so the order carries on once they pass.
            if (!world.CommanderAvailable)
                return Wait("commander away");

            if (world.Danger)
                return Wait("danger");

            if (world.Busy)
                return Wait("busy");

            // Waiting out a burn does not count against the budget; idle time does.
            if (o.Outstanding <= 0 || idle)
            {
                // Time is charged only when nothing is burning or the companion is idle, so a long
                // burn does not use up the budget.
                o.ActiveSeconds += dt;
                // The limit is 14400 seconds of charged time; only Resume resets it.
                if (o.ActiveSeconds > 14400d)
                    return Block(CharcoalBlock.Budget, "time budget");
            }

            var now = world.Now;

            // An open ticket is handled first; a null result means the batch is still burning and
            // there is more to make, so Step goes on to feed or gather.
            if (o.Ticket != null && o.Ticket.Open)
            {
                var act = StepTicket(world, now, idle);
                if (act.HasValue) return act.Value;
            }

            // Protected units are never counted as storable. For example, holding 50 with 40
            // protected leaves 10; with Made 30 and Stored 10, Unstored is 20, so canStore is 10.
            var held = Math.Max(0, world.Held(o.Output) - Math.Max(0, world.Protected(o.Output)));
            var canStore = Math.Min(o.Unstored, held);
            var allDone = o.ToProduce == 0 && o.Outstanding == 0;
            var carried = world.Carry(o.Output);

            // Coal aboard is stored first when the pack has no room for the next batch.
            var overloaded = canStore > 0 &&
                             !CharcoalRules.HasRoomFor(in carried, Math.Max(1, Math.Min(o.ToProduce, 25)));

            // Storing comes first when everything is made, or when the pack cannot take the next
            // batch. That batch is ToProduce capped at 25 and at least 1, so with 40 still to make
            // the check is for room for 25.
            if (canStore > 0 && (allDone || overloaded))
            {
                var store = StoreAction(world, o, canStore);
                if (store.Kind != CharcoalActionKind.None) return store;
                // With more still to make, a store that cannot happen blocks the order rather than
                // letting it go on with a full pack.
                if (!allDone)
                    return Block(CharcoalBlock.Overweight, "the pack is full of coal and no chest takes it");
            }

            if (allDone) return Finish();

            // Caps the number of kiln loads per order at 24.
            if (o.Batches >= 24)
                return Block(CharcoalBlock.Budget, "too many kiln batches");

            return FeedOrGather(world, o, idle, now);
        }

        /// <summary>
        /// Handles an open ticket. Returns null when the loop should carry on
        /// feeding or gathering while the batch burns.
        /// </summary>
        private CharcoalAction? StepTicket(ICharcoalWorld world, double now, bool idle)
        {
            var o = Order;
            var t = o.Ticket;

            // Looks up the ticket's own kiln by key. A kiln that is not found is first treated as
            // unloaded rather than gone.
            if (!world.TryGetKiln(t.Key, t.Input, o.Output, out _, out var facts) || !facts.Found)
            {
                // Not loaded right now is not the same as demolished: the
                // chunk will load again and by then the burn has gone on
                // without us. Long past the batch it is written off instead.
                if (now - t.FedAt > 21600d)
                {
                    // More than 21600 seconds after FedAt, the batch still in the kiln is written
                    // off as lost and the ticket is dropped.
                    GiveUp();
                    return Wait("kiln given up");
                }
                // readyAt is at least one second ahead, so the wait always names a future time.
                return new CharcoalAction(CharcoalActionKind.Wait, chest: "", reason: "kiln not loaded",
                    readyAt: Math.Max(t.ReadyAt, now + 1));
            }

            if (!facts.Allowed)
                return Block(CharcoalBlock.KilnForbidden, "the kiln is not ours to use");
            if (!facts.Spec.Supported)
                return Block(CharcoalBlock.KilnUnsupported, "the kiln cannot be operated");

            // ReturnReason decides from the ticket, the time, idleness and the kiln's state
            // whether to go back now and why.
            var reason = CharcoalRules.ReturnReason(t, now, idle, facts);
            if (reason == CharcoalReturn.NotYet)
            {
                // With more to make, the loop feeds or gathers while the batch burns; with nothing
                // left to make, it waits for the batch.
                if (o.ToProduce > 0) return null;   // fall through to gather/feed

                return new CharcoalAction(CharcoalActionKind.Wait, reason: "burning", readyAt: t.ReadyAt);
            }

            // An IdlePartial return expects only what should be made so far, at least 1. For
            // example, FedAt 100, 30 s per product and now 190 give floor(3.0001) = 3, capped at
            // Outstanding; otherwise the whole outstanding count is expected.
            var expect = reason == CharcoalReturn.IdlePartial ? Math.Max(1, t.Produced(now)) : t.Outstanding;
            var roomInMind = world.Carry(o.Output);

            // Without room for the coal, what is already aboard is stored first.
            if (!CharcoalRules.HasRoomFor(in roomInMind, expect))
            {
                // Uses the same storable count as Step, so protected units are never stored.
                var canStore = Math.Min(o.Unstored, Math.Max(0, world.Held(o.Output) - Math.Max(0, world.Protected(o.Output))));
                var store = StoreAction(world, o, canStore);
                if (canStore > 0 && store.Kind != CharcoalActionKind.None) return store;
                return Block(CharcoalBlock.Overweight, "no room in the pack for the coal");
            }

            // The phase changes before the action runs; if the collection then comes back empty,
            // Collected sets it back to Burning.
            o.Phase = CharcoalPhase.Collecting;
            Dirty = true;
            return new CharcoalAction(CharcoalActionKind.Collect, o.Output, expect, t.Key, CharcoalBlock.None,
                reason.ToString());
        }

        private CharcoalAction StoreAction(ICharcoalWorld world, CharcoalOrder o, int units)
        {
            // Returns None for nothing to store, which tells callers that no store action is
            // available.
            if (units < 1) return new CharcoalAction(CharcoalActionKind.None);

            var chest = CharcoalRules.ChooseStoreChest(world.Chests(o.Output), units);
            if (chest == null)
            {
                // The commander is asked for a chest only once per order; later calls return None
                // and leave the decision to the caller.
                if (!o.ChestAsked)
                {
                    o.ChestAsked = true;
                    Dirty = true;
                    return new CharcoalAction(CharcoalActionKind.AskChest, o.Output, units, reason: "no chest with a put right");
                }
                return new CharcoalAction(CharcoalActionKind.None);
            }
            o.Phase = CharcoalPhase.Storing;
            Dirty = true;
            // The amount is capped at the chest's free space, so part of the coal may need a later
            // store.
            return new CharcoalAction(CharcoalActionKind.Store, o.Output, Math.Min(units, chest.Free), chest.Key, CharcoalBlock.None, "chest");
        }

        private CharcoalAction FeedOrGather(ICharcoalWorld world, CharcoalOrder o, bool idle, double now)
        {
            // A fed kiln is named, so the next load goes into the very kiln whose
            // batch is waiting to be collected, even when the base holds two.
            var key = o.Ticket != null && o.Ticket.Open ? o.Ticket.Key : "";

            // The key is empty when no ticket is open, which leaves the choice of kiln to
            // TryGetKiln; kilnKey returns the kiln actually chosen.
            if (!world.TryGetKiln(key, "", o.Output, out var kilnKey, out var facts) || !facts.Found)
            {
                // A missing kiln is asked about once; after that the order blocks with NoKiln,
                // which Answered clears.
                if (!o.KilnAsked) { o.KilnAsked = true; Dirty = true; return new CharcoalAction(CharcoalActionKind.AskKiln, reason: "no charcoal kiln near the base"); }
                return Block(CharcoalBlock.NoKiln, "no charcoal kiln is known");
            }
            if (!facts.Allowed)
                return Block(CharcoalBlock.KilnForbidden, "the kiln is not ours to use");
            if (!facts.Spec.Supported)
                return Block(CharcoalBlock.KilnUnsupported, "the kiln cannot be operated");

            // An empty input means the kiln has no recipe that yields this output from anything
            // allowed.
            var input = CharcoalRules.ChooseInput(facts.Spec, o.Output, world.Held, AllowRefined);
            if (input.Length == 0)
                return Block(CharcoalBlock.KilnUnsupported, "the kiln makes no " + o.Output);

            var held = world.Held(input);
            var prot = world.Protected(input);

            // While a batch burns, more input is gathered for the next load if a wood source is
            // known; otherwise the loop waits for the batch.
            if (o.Ticket != null && o.Ticket.Open)
            {
                var more = CharcoalRules.GatherUnits(o, facts.Spec, held, prot, world.Carry(input));

                if (more > 0 && world.WoodSourceKnown)
                {
                    o.Phase = CharcoalPhase.Gathering;
                    Dirty = true;
                    return new CharcoalAction(CharcoalActionKind.Gather, input, more, reason: "wood while the kiln burns");
                }
                return new CharcoalAction(CharcoalActionKind.Wait, reason: "burning", readyAt: Math.Max(o.Ticket.ReadyAt, now + 1));
            }

            // PlanFeed sizes a load from what is still to be made and what is held but not
            // protected, or names why no load is possible.
            var plan = CharcoalRules.PlanFeed(facts.Spec, facts.Obs, input, o.ToProduce, held, prot);

            switch (plan.Refusal)
            {
                case CharcoalFeedRefusal.None:
                    o.Phase = CharcoalPhase.Feeding;
                    Dirty = true;
                    // The feed names kilnKey, so Fed must later be called with that same key.
                    return new CharcoalAction(CharcoalActionKind.Feed, input, plan.Units, kilnKey, CharcoalBlock.None, "feed");

                case CharcoalFeedRefusal.KilnFull:
                    // The wait covers the queue ahead: for example, 5 queued products at 30 s each
                    // give a readyAt 150 s from now, and at least 1 s.
                    return new CharcoalAction(CharcoalActionKind.Wait, reason: "kiln full",
                        readyAt: now + Math.Max(1, facts.Obs.Queued * (double)facts.Spec.SecPerProduct));

                case CharcoalFeedRefusal.NoInput:
                case CharcoalFeedRefusal.ProtectedInput:
                {
                    var amount = CharcoalRules.GatherUnits(o, facts.Spec, held, prot, world.Carry(input));
                    // Zero means there is no room to carry more input.
                    if (amount < 1)
                    {
                        // A batch already burning is worth waiting out instead.
                        if (o.Outstanding > 0)
                            return new CharcoalAction(CharcoalActionKind.Wait, reason: "burning", readyAt: o.Ticket.ReadyAt);
                        return Block(CharcoalBlock.Overweight, "no room to carry " + input);
                    }
                    // With no known wood source and nothing burning, there is no way forward, so
                    // the order blocks.
                    if (!world.WoodSourceKnown && o.Outstanding == 0)
                        return Block(CharcoalBlock.NoSource, "no " + input + " in the pack and no tree is known");

                    o.Phase = CharcoalPhase.Gathering;
                    Dirty = true;
                    return new CharcoalAction(CharcoalActionKind.Gather, input, amount, reason: "wood");
                }

                case CharcoalFeedRefusal.NothingWanted:
                    return o.Outstanding > 0
                        ? new CharcoalAction(CharcoalActionKind.Wait, reason: "burning", readyAt: o.Ticket.ReadyAt)
                        : Wait("nothing to do");

                default:
                    // Any other refusal is treated as the kiln being unusable.
                    return Block(CharcoalBlock.KilnUnsupported, "the kiln refuses: " + plan.Refusal);
            }
        }

        /// <summary>
        /// A kiln took the batch.
        /// </summary>
        public bool Fed(string key, SmelterSpec kiln, SmelterObservation obsBefore, string input, int units, double now, string job = "")
        {
            var o = Order;

            // A bad report counts as a failed attempt, so repeated bad reports end in a NoProgress
            // block.
            if (units < 1 || o.Terminal || kiln == null) { Fail(); return false; }

            // A fed kiln is not forgotten until its batch is given back or written off.
            if (o.Ticket != null && o.Ticket.Open && o.Ticket.Key != key)
            {
                // A ticket tracks one kiln; feeding a second while it is open would leave the
                // first kiln's batch untracked.
                Block(CharcoalBlock.Inconsistent, "a second kiln was fed while one ticket is open");
                return false;
            }

            if (o.Ticket == null || !o.Ticket.Open)
            {
                // A new ticket starts when none is open; otherwise the units are added to the open
                // one through Extend.
                o.Ticket = CharcoalRules.NewTicket(key, kiln, obsBefore, input, units, now);
                o.Ticket.Job = job ?? "";
            }
            else CharcoalRules.Extend(o.Ticket, kiln, units);

            // Adding in long and clamping at 1,000,000 keeps the counter from overflowing int.
            o.Fed = (int)Math.Min(1000000L, (long)o.Fed + units);
            // Each load counts toward the batch cap that Step checks.
            o.Batches++;
            o.NoProgress = 0;
            o.Phase = CharcoalPhase.Burning;
            Dirty = true;
            return true;
        }

        /// <summary>
        /// Returns the units that belong to the order. The rest are counted as surplus.
        /// </summary>
        public int Collected(int units)
        {
            var o = Order;

            // A batch in the hands when the order is already over must not
            // simply be lost. The order no longer owes it anything.
            if (o.Terminal || o.Ticket == null)
            {
                // Output arriving with no ticket or after the order ended is kept as surplus and
                // is not added to Made.
                if (units > 0) Surplus += units;
                return 0;
            }

            // An empty collection is a failure and rolls the phase back to Burning, so the ticket
            // is tried again.
            if (units < 1) { Fail(); if (o.Phase == CharcoalPhase.Collecting) o.Phase = CharcoalPhase.Burning; return 0; }

            // Only what the ticket still owes counts toward the order: with Outstanding 5 and 7
            // collected, 5 go to Made and 2 to Surplus, and the ticket closes.
            var mine = Math.Min(units, o.Ticket.Outstanding);
            Surplus += units - mine;
            o.Made += mine;
            o.Ticket.Outstanding -= mine;
            o.NoProgress = 0;
            Dirty = true;

            if (o.Ticket.Outstanding == 0) o.Ticket = null;

            // Everything made and nothing in the kiln leads to Storing; a batch still burning
            // leads to Burning; otherwise planning starts again.
            o.Phase = o.ToProduce == 0 && o.Outstanding == 0 ? CharcoalPhase.Storing
                    : o.Outstanding > 0 ? CharcoalPhase.Burning
                    : CharcoalPhase.Planning;
            return mine;
        }

        /// <summary>
        /// Credits what the kiln's own count reports for the ticket's job beyond
        /// what was credited before.
        /// </summary>
        public int Reconcile(string job, int received, int lost)
        {
            var o = Order;
            var t = o.Ticket;
            // Only a ticket with a matching, non-empty job is reconciled; received and lost are
            // running totals reported by the kiln.
            if (t == null || t.Job.Length == 0 || t.Job != job || received < 0 || lost < 0) return 0;

            // New losses are written off before anything received is credited.
            var fresh = Math.Max(0, lost - t.CreditedLost);
            // Only the increase since the last call is applied: CreditedLost 1 and lost 3 writes
            // off 2.
            if (fresh > 0)
            {
                t.CreditedLost += fresh;
                LostInKiln(fresh);
                // LostInKiln can close the ticket, so it is read again before being used.
                t = o.Ticket;
                if (t == null) return 0;
            }

            // Credited 3 and received 5 passes 2 to Collected, which caps them at what the ticket
            // still owes.
            var surplus = Math.Max(0, received - t.Credited);
            if (surplus == 0) return 0;

            t.Credited += surplus;
            return Collected(surplus);
        }

        /// <summary>
        /// The remembered kiln still holds an unfinished batch that this order
        /// holds no ticket for. What is left in the kiln is taken over.
        /// </summary>
        public bool Adopt(string key, SmelterSpec kiln, string input, string job, int loaded, int received, int lost, double firstLoadSeconds)
        {
            var o = Order;
            // Loaded 10, received 3 and lost 1 leave 6 to take over.
            var remaining = loaded - received - lost;

            if (o.Terminal || o.Ticket != null && o.Ticket.Open || remaining < 1
                || loaded > 1000 || received < 0 || lost < 0 || job.Length == 0)
                return false;

            // FedAt takes the first-load time, at least 0.001, and ReadyAt adds remaining products
            // at the kiln's rate: 6 at 30 s gives elapsed + 180.
            var elapsed = Math.Max(0.001, firstLoadSeconds);

            o.Ticket = new KilnTicket
            {
                Key = key,
                Prefab = kiln.Prefab,
                Input = input,
                Job = job,
                Credited = received,
                CreditedLost = lost,
                Outstanding = remaining,
                FedAt = elapsed,
                ReadyAt = elapsed + remaining * (double)kiln.SecPerProduct,
                SecPerProduct = kiln.SecPerProduct
            };

            // Only the taken-over units are added to Fed, matching the new Outstanding, so the
            // ledger still balances.
            o.Fed = (int)Math.Min(1000000L, (long)o.Fed + remaining);
            o.Batches++;
            o.Phase = CharcoalPhase.Burning;
            Dirty = true;
            return true;
        }

        /// <summary>
        /// The batch still in the kiln is written off as lost.
        /// </summary>
        public void Abandon()
        {
            var o = Order;
            if (o.Ticket == null) return;
            // Everything the ticket still owes is moved into Lost; a phase that was waiting on the
            // kiln goes back to Planning.
            GiveUp();
            if (o.Phase == CharcoalPhase.Collecting || o.Phase == CharcoalPhase.Burning)
                o.Phase = CharcoalPhase.Planning;
        }

        public void LostInKiln(int units)
        {
            var o = Order;
            if (o.Ticket == null || units < 1) return;

            // Losses are capped at what the ticket owes, and the ticket closes once it owes
            // nothing.
            var mine = Math.Min(units, o.Ticket.Outstanding);
            o.Lost += mine;
            o.Ticket.Outstanding -= mine;
            Dirty = true;

            if (o.Ticket.Outstanding == 0) o.Ticket = null;
        }

        public int Stored(int units)
        {
            var o = Order;
            // Reporting nothing stored counts as a failed attempt.
            if (units < 1) { Fail(); return 0; }

            // Stored never exceeds Made, which keeps Conserved true.
            var stored = Math.Min(units, o.Unstored);
            o.Stored += stored;
            o.NoProgress = 0;
            Dirty = true;
            // The order is Done only when nothing is left to make, burn or store.
            if (!o.Terminal)
                o.Phase = o.ToProduce == 0 && o.Outstanding == 0 && o.Unstored == 0
                    ? CharcoalPhase.Done : CharcoalPhase.Planning;
            return stored;
        }

        /// <summary>
        /// Returns false so callers can pass it on as their own result. The third consecutive
        /// failure without progress blocks the order.
        /// </summary>
        public bool Fail()
        {
            var o = Order;
            var stall = o.NoProgress + 1;
            o.NoProgress = stall;
            if (stall >= 3)
                Block(CharcoalBlock.NoProgress, "no verified progress");
            Dirty = true;
            return false;
        }

        public void Gathered(int units)
        {
            var o = Order;
            if (units > 0)
            {
                o.NoProgress = 0;
                if (o.Phase == CharcoalPhase.Gathering) o.Phase = CharcoalPhase.Planning;
                Dirty = true;
                return;
            }

            // A gather that brought nothing is not progress.
            Fail();
        }

        /// <summary>
        /// Clears the block, the failure streak and the time budget, so a resumed order starts with
        /// its full time again.
        /// </summary>
        public bool Resume()
        {
            var o = Order;
            if (o.Phase != CharcoalPhase.Blocked) return false;

            o.Phase = CharcoalPhase.Planning;
            o.Block = CharcoalBlock.None;
            o.NoProgress = 0;
            o.ActiveSeconds = 0;
            Dirty = true;
            return true;
        }

        public void Cancel()
        {
            var o = Order;
            // A finished or cancelled order stays as it is.
            if (o.Terminal) return;
            o.Phase = CharcoalPhase.Cancelled;
            Dirty = true;
        }

        /// <summary>
        /// Kept on the loop, not on the order, so Encode does not save it.
        /// </summary>
        public int Surplus { get; private set; }

        public void Answered()
        {
            // Only the NoKiln block is cleared when an answer arrives.
            if (Order.Phase == CharcoalPhase.Blocked && Order.Block == CharcoalBlock.NoKiln)
                Resume();
        }

        private void GiveUp()
        {
            var o = Order;
            if (o.Ticket == null) return;
            // Moving the outstanding units into Lost keeps Made + Outstanding + Lost equal to Fed.
            o.Lost += o.Ticket.Outstanding;
            o.Ticket = null;
            Dirty = true;
        }

        private CharcoalAction Finish()
        {
            var o = Order;
            o.Phase = CharcoalPhase.Done;
            o.Block = CharcoalBlock.None;
            Dirty = true;
            return new CharcoalAction(CharcoalActionKind.Finished);
        }

        /// <summary>
        /// Puts the order into Blocked with the given reason; only Resume takes it back out.
        /// </summary>
        private CharcoalAction Block(CharcoalBlock block, string reason)
        {
            var o = Order;
            o.Phase = CharcoalPhase.Blocked;
            o.Block = block;
            Dirty = true;
            return new CharcoalAction(CharcoalActionKind.Blocked, block: block, reason: reason);
        }

        /// <summary>
        /// readyAt stays 0, so Releases is false for these waits.
        /// </summary>
        private static CharcoalAction Wait(string reason) => new CharcoalAction(CharcoalActionKind.Wait, reason: reason);
    }
}
