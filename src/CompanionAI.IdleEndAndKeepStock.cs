/*
 * Handles three jobs for the companion: ending idle activities, running the keep-stock autonomous
 * job, and moving a stuck follower next to its commander. Idle ends go through IdleAbort or
 * IdleFinish, which read idleSession, update idleState and the spot and deed records, and may
 * start a seat release hold that IdleReleaseHold then serves frame by frame. Keep-stock is driven
 * by AutoWorkReadKeepStock, which plans one line per saved order into keepLines and keepRecipes.
 * AutoWorkKeepStock later starts a run from the line whose lane matches the decision, so a read
 * must come before a start. KeepStockProgress, KeepStockYield, KeepStockStop and KeepStockFinish
 * then drive, interrupt and close the lazily created keepRun. Catch-up runs through
 * MvCatchUpEarly, which checks the setting and turns any exception into a logged fault.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Closes the current idle session from the kind and interrupt still stored on idleSession.
        /// It stops movement, releases a held seat, marks a looked-at spot visited, records the
        /// end, logs counters, and in Stay mode cools the wait seat and may walk back to the post.
        /// IdleAbort calls it after marking the session aborted, so that reason is what it reads
        /// here.
        /// </summary>
        private void IdleFinish(IdleEnd end, double now)
        {
            IdleActivity kind = idleSession.Kind;
            IdleInterrupt why = idleSession.Interrupt;
            // Elapsed seconds of the session, used only in the log line below.
            double total = now - idleSession.StartedAt;
            // These four interrupts mean something else is taking over the body. For them the
            // companion is not stopped, no rise hold starts, the wait seat is not cooled and there
            // is no walk back to the post.
            bool endingAway = why == IdleInterrupt.Order || why == IdleInterrupt.RoleChanged
                || why == IdleInterrupt.Disabled || why == IdleInterrupt.ChooserJob;
            if (!endingAway)
            {
                // Stopping here when an order or job takes over would cancel the movement that
                // order just started, which is why it sits behind the endingAway check.
                StopMoving();
                moving = false;
            }
            if (kind == IdleActivity.Sit)
            {
                // A sit that ends here must not leave the body pinned to its seat: keep asking
                // it to rise for a few seconds, unless an order or a job takes the body away.
                if (body.Sit != null && body.Sit.HoldsBody && !endingAway)
                {
                    // Starts the rise hold served by IdleReleaseHold. A sit ending at now = 100
                    // keeps asking the body to stand until 104 at most.
                    idleReleasing = true;
                    idleHoldUntil = now + 4.0;
                }
                // Runs on every Sit end, including ends where the body is taken away, so the
                // chosen seat is dropped either way.
                seatFinder?.Forget();
            }
            // Needs idleTarget, which is still valid here because idleHaveTarget is only cleared
            // further down.
            if (idleHaveTarget && idleSpots != null && kind == IdleActivity.Look)
            {
                // Only Look trips mark a spot visited. A completed look keeps it for
                // 300 s, any other end for 600 s.
                idleSpots.NoteVisited(in idleTarget, now,
                    end == IdleEnd.Done ? 300d : 600d);
            }
            // Must run before the log below, which reads the updated counters and NextStartAt that
            // this call sets with the configured pause.
            idleState.NoteEnded(kind, end, why, now, IdleSettings.PauseSeconds);
            // Elapsed and remaining times are rounded to whole seconds with the invariant culture.
            // The remaining time is clamped at 0, so a start time already passed shows as 0 s.
            CompanionDiagnostics.Record(body, "idle", "end " + kind + " " + end
                + (why == IdleInterrupt.None ? "" : " (" + why + ")")
                + " after " + total.ToString("0", CultureInfo.InvariantCulture) + " s; next start in no less than "
                + Math.Max(0d, idleState.NextStartAt - now).ToString("0", CultureInfo.InvariantCulture) + " s; started " + idleState.Started
                + ", done " + idleState.Done + ", interrupted " + idleState.Interrupted + ", failed " + idleState.Failed);
            // Cleared after the spot was noted, so the next session starts with no target.
            idleHaveTarget = false;
            // Dropping from an upright seat must not leave the companion able to walk straight
            // back onto it: the slot has to be forgotten before the trip back is chosen.
            if (body.Mode == CompanionMode.Stay && !endingAway)
            {
                // Applied before WalkBackToStayPost chooses its route, as the comment above
                // requires.
                waitSeat.Cooldown(now, IdleWaitSeatCooldownSeconds);
            }
            // Back to the post only from a Post trip; a danger interruption leaves the body where it is.
            if (body.Mode == CompanionMode.Stay && idleRole == IdleRole.Post && !endingAway
                && why != IdleInterrupt.Danger)
            {
                // Runs only for a Post trip in Stay mode that was not taken away and not ended by
                // danger.
                WalkBackToStayPost();
            }
        }
        /// <summary>
        /// Returns without effect when no session is active. Otherwise the interrupt reason is set
        /// on the session first, and then the end is handled as Interrupted.
        /// </summary>
        private void IdleAbort(IdleInterrupt why, double now)
        {
            if (!idleSession.Active)
            {
                return;
            }
            idleSession.Abort(why);
            IdleFinish(IdleEnd.Interrupted, now);
        }
        /// <summary>
        /// Serves the rise hold set by IdleFinish. It returns true while the body should keep
        /// standing up, stopping movement and showing the rising status each call. The hold ends
        /// and returns false, clearing idleReleasing, once the sit component is gone or the
        /// deadline has passed. It also ends if the seat no longer holds the body, or if
        /// navigationCommand differs from idleStamp, meaning a newer command arrived.
        /// </summary>
        private bool IdleReleaseHold(double now)
        {
            if (!idleReleasing)
            {
                return false;
            }
            CompanionSit releasedSit = body.Sit;
            if (releasedSit == null || now > idleHoldUntil || !releasedSit.HoldsBody || navigationCommand != idleStamp)
            {
                idleReleasing = false;
                return false;
            }
            StopMoving();
            moving = false;
            body.Status = SeatLine("survival.sit.rising", "Встаю…", "Standing up…");
            return true;
        }
        /// <summary>
        /// Credits a finished job to today's deeds. Only Done ends count, and ReturnHome trips
        /// never do. The deed and its unit count come from the job's subject.
        /// </summary>
        private void IdleNoteJob(AutoWorkKind kind, AutoWorkKind subject, AutoWorkEnd end)
        {
            if (end == AutoWorkEnd.Done && kind != AutoWorkKind.ReturnHome)
            {
                idleDeeds.Add(RoutineDayIndex(), IdleTexts.DeedOf(subject), IdleJobUnits(subject));
            }
        }
        // Units a finished job credited: gathering counts the units it saw;
        // home jobs report what their module recorded this round.
        private int IdleJobUnits(AutoWorkKind subject)
        {
            // Any exception while reading a module's counter gives 0 units instead of breaking the
            // job-end path.
            try
            {
                switch (subject)
                {
                    case AutoWorkKind.GatherWood:
                    case AutoWorkKind.GatherStone:
                        // Every branch clamps with Math.Max, so a negative counter credits 0
                        // units, never a negative amount.
                        return Math.Max(0, autoSeenUnits);
                    case AutoWorkKind.Refuel:
                        // Each home job reads its module from this object. A missing module
                        // credits 0.
                        CompanionBaseKeeper keeper = GetComponent<CompanionBaseKeeper>();
                        return keeper != null ? Math.Max(0, keeper.RoundVisited) : 0;
                    case AutoWorkKind.RepairBase:
                        CompanionStructureCare care = GetComponent<CompanionStructureCare>();
                        return care != null ? Math.Max(0, care.BaseRoundRepaired) : 0;
                    case AutoWorkKind.Collect:
                        CompanionHusbandry husbandry = GetComponent<CompanionHusbandry>();
                        return husbandry != null ? Math.Max(0, husbandry.CollectUnits) : 0;
                    case AutoWorkKind.CookStock:
                        CompanionCooking cooking = GetComponent<CompanionCooking>();
                        return cooking != null ? Math.Max(0, cooking.AutonomousReceived) : 0;
                    case AutoWorkKind.Fish:
                        CompanionFishing fishing = GetComponent<CompanionFishing>();
                        return fishing != null ? Math.Max(0, fishing.LullCaught) : 0;
                    default:
                        return 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Called from outside this class when items were fetched. Zero or negative counts add
        /// nothing, and any exception is swallowed so the caller is never affected.
        /// </summary>
        internal void IdleNoteFetched(int units)
        {
            try
            {
                if (units > 0)
                {
                    idleDeeds.Add(RoutineDayIndex(), IdleDeed.Fetch, units);
                }
            }
            catch (Exception)
            {
            }
        }
        // Forestry's own planted counter is compared against its value at read: a day's
        // plantings add up without the forestry module knowing the routine day exists.
        private void IdlePollDeeds(double now)
        {
            // Throttles the poll: between polls it returns at once, and each poll pushes the next
            // one IdleDeedPollSeconds ahead.
            if (now < idleNextDeedPoll)
            {
                return;
            }
            idleNextDeedPoll = now + IdleDeedPollSeconds;
            // Passes the cumulative planted total, not a difference. Per the note above, NoteTotal
            // turns it into the day's plantings.
            idleDeeds.NoteTotal(RoutineDayIndex(), IdleDeed.Plant, forestryState.Planted);
        }
        /// <summary>
        /// Builds the one-line idle status from the session, counters, gate, timing, spots and
        /// today's deeds.
        /// </summary>
        private string IdleReport()
        {
            double now = Time.timeAsDouble;
            // Sit sessions also show their place. Elapsed time is whole seconds since the session
            // started.
            string inFlight = idleSession.Active
                ? idleSession.Kind + (idleSession.Kind == IdleActivity.Sit ? "/" + idleSession.Place : "")
                  + " " + idleSession.Phase + ", " + (now - idleSession.StartedAt).ToString("0", CultureInfo.InvariantCulture) + " s"
                : "nothing in flight";
            // The last-activity part appears only once some activity has ended, meaning Last is
            // not None.
            return "idle: " + (IdleSettings.Enabled ? "on" : "off ([Idle] Enabled = false)")
                + ", gate " + idleLastBlock + ", " + inFlight
                + ", started " + idleState.Started + ", done " + idleState.Done
                + ", interrupted " + idleState.Interrupted + ", failed " + idleState.Failed
                + (idleState.Last != IdleActivity.None
                    ? ", last " + idleState.Last + "/" + idleState.LastEnd
                      + (idleState.LastInterrupt == IdleInterrupt.None ? "" : " (" + idleState.LastInterrupt + ")")
                      + " under the chooser's reason " + idleStartReason : "")
                + ", next start in " + Math.Max(0d, idleState.NextStartAt - now).ToString("0", CultureInfo.InvariantCulture) + " s"
                + ", quiet " + idleQuietSeconds.ToString("0", CultureInfo.InvariantCulture) + " of " + IdleSettings.QuietSeconds.ToString("0", CultureInfo.InvariantCulture) + " s"
                + ", radius " + IdleSettings.Radius.ToString("0", CultureInfo.InvariantCulture) + " m"
                + ", spots: " + (idleSpots != null ? idleSpots.Summary : "not scanned")
                + ", deeds today: " + idleDeeds.Summary(RoutineDayIndex())
                + (idleLastLine.Length > 0 ? "; last line: " + idleLastLine : "");
        }
        /// <summary>
        /// Creates the run on first use. Other members read keepRun directly and treat null as no
        /// run, so only code going through KeepRun, such as a job start, creates it.
        /// </summary>
        private KeepStockRun KeepRun => keepRun ?? (keepRun = new KeepStockRun(body));

        /// <summary>
        /// Rebuilds the planned lines from the saved orders on each read. Lines and recipes are
        /// cleared first, so any early return leaves no lines. In that case f.KeepStockKnown is not
        /// set here, and the reason is kept through KeepStockNote.
        /// </summary>
        private void AutoWorkReadKeepStock(ref AutoWorkFacts f)
        {
            keepRecipes.Clear();
            keepLines = Array.Empty<KeepStockLine>();
            // Settle is called on an existing run before any switch or order check, so it happens
            // even when the read stops early.
            keepRun?.Settle();
            if (!KeepStockSettings.Enabled)
            {
                KeepStockNote("switched off ([Autonomy] KeepStock = false)");
                return;
            }
            if (!KeepStockWorld.Load(body, out KeepStockBook book))
            {
                KeepStockNote("the saved orders cannot be read (another version saved them)");
                return;
            }
            if (book.Count == 0)
            {
                KeepStockNote("no orders");
                return;
            }
            CompanionEconomy economy = GetComponent<CompanionEconomy>();
            if (economy == null || !GatherLimitRuntime.TryBase(body, out Vector3 home))
            {
                KeepStockNote(economy == null ? "no economy module" : "no home");
                return;
            }
            // Caps the recipe search radius at 52 m. A WorkRadius of 80 gives 52, and a WorkRadius
            // of 30 stays 30.
            float searchRadius = Math.Min(AutoWorkSettings.WorkRadius, 52f);
            // takeReadable false does not stop the read; it only adds a note at the end that a
            // chest's stock was not counted.
            List<ProgressionContainer> take = economy.ChainContainers(out bool takeReadable, home);
            List<CookingFoodOption> stockCooking = new List<CookingFoodOption>();
            // Cooking options are collected, within 24 m of home, only when at least one order
            // uses the Cook method.
            if (book.Orders.Any(o => o.Method == KeepStockMethod.Cook))
            {
                CompanionCooking.FoodStockOptions(home, 24f, _ => 0, stockCooking);
            }
            // Observed deposit chests are looked up once for all ordered items and reused for each
            // line.
            List<HaulChest> observeChests = economy.HaulObserveChests(book.Orders.Select(o => o.Item));
            // The cooking right is one bit of the job's rights, passed to each plan as CookRight.
            bool cookRight = (f.Rights & AutoWorkRights.Cooking) != 0;
            List<KeepStockLine> lines = new List<KeepStockLine>();
            // The slot is the order's index in the book. The lane used by the chooser is slot + 1,
            // which KeepStockLineOf relies on.
            for (int slot = 0; slot < book.Count; slot++)
            {
                KeepStockOrder o = book.Orders[slot];
                int units = KeepStockAdapter.Stock(body, o.Item, out bool known);
                KeepStockRecipe recipe = KeepStockWorld.RecipeAtHome(o.Item, o.Method, home, searchRadius, stockCooking);
                KeepStockLine line = KeepStockRules.Plan(new KeepStockFacts
                {
                    Order = o,
                    Slot = slot,
                    StockKnown = known,
                    Stock = units,
                    Recipe = recipe,
                    DepositChest = AutoWorkChest(economy, observeChests, o.Item, home),
                    CookRight = cookRight,
                    Spendable = item =>
                    {
                        // Sums, over verified Take chests within 40 m, what each
                        // holds above its reserve. Example: 30 held with reserve 10 gives 20; 5
                        // held with reserve 10 gives 0; a negative reserve counts as 0.
                        long s = 0;
                        foreach (var c in take)
                        {
                            if (c.Verified && c.Distance <= 40f
                                && c.Items.TryGetValue(item, out int have))
                            {
                                s += Math.Max(0, have - Math.Max(0, c.Reserve));
                            }
                        }
                        // The sum is kept as a long and capped at int.MaxValue, so many large
                        // chests cannot overflow the int result.
                        return (int)Math.Min(int.MaxValue, s);
                    },
                });
                line.Name = KeepStockWorld.DisplayName(o.Item);
                // ShortName is only filled when the plan named a limiting input.
                if (line.Short.Length > 0)
                {
                    line.ShortName = KeepStockWorld.DisplayName(line.Short);
                }
                // Only lines with a recipe get an entry. AutoWorkKeepStock refuses any lane whose
                // slot has no recipe here.
                if (recipe != null)
                {
                    keepRecipes[slot] = recipe;
                }
                lines.Add(line);
            }
            keepLines = lines.ToArray();
            // Set only after every order was planned. The facts then carry the same array that
            // later lane lookups search.
            f.KeepStockKnown = true;
            f.KeepStock = keepLines;
            KeepStockNote(string.Join("; ", lines.Select(KeepStockDescribe))
                          + (takeReadable ? "" : "; a Take chest could not be read (its stock is not counted)"));
        }

        /// <summary>
        /// Describes a line for logs. A plannable line lists its batches, units and inputs, with
        /// the limiting input if any. A missing input shows what is held against one batch's need,
        /// and a missing station names it. Any other need prints its enum name.
        /// </summary>
        private static string KeepStockDescribe(KeepStockLine l)
        {
            return l.Item + " " + l.Stock + "/" + l.Target + " " + l.Method + ": "
                   + (l.Need == KeepStockNeed.None
                       ? l.Batches + " batch(es) = " + l.Units + " units from "
                         + string.Join(", ", l.Inputs.Select(p => p.Key + " " + p.Value))
                         + (l.Short.Length > 0 ? " (limited by " + l.Short + ")" : "")
                       : l.Need == KeepStockNeed.NoInput
                           ? "no " + l.Short + " in a Take chest (" + l.ShortHave + ", one batch needs " + l.ShortPerBatch + ")"
                           : l.Need == KeepStockNeed.NoStation
                               ? "no station good enough at home (" + l.Station + ")"
                               : l.Need.ToString());
        }
        /// <summary>
        /// keepRead always takes the newest text for the report. The diagnostic log is written only
        /// when the text differs from the last logged one, so repeated identical reads log once.
        /// </summary>
        private void KeepStockNote(string line)
        {
            keepRead = line;
            if (line == keepLogged)
            {
                return;
            }
            keepLogged = line;
            CompanionDiagnostics.RecordDecision(body, "keepstock", "read: " + line);
        }
        // Lane = slot + 1 (AutonomousWorkChooser.KeepStockLane); one read line per order is
        // a handful of entries, so the lookup needs no dictionary.
        private KeepStockLine KeepStockLineOf(int lane)
        {
            // Lane 3 maps to slot 2. Lane 0 or any lane with no planned line returns null.
            int slot = lane - 1;
            foreach (KeepStockLine l in keepLines)
            {
                if (l.Slot == slot)
                {
                    return l;
                }
            }
            return null;
        }
        /// <summary>
        /// Starts the keep-stock job for the decision's lane using the last read. It refuses, with
        /// a lane-specific reason, when the lane has no line or no recipe, or when the run will not
        /// begin.
        /// </summary>
        private bool AutoWorkKeepStock(in AutoWorkDecision d, in AutoWorkFacts f, double now)
        {
            KeepStockLine line = KeepStockLineOf(d.Lane);
            if (line == null || !keepRecipes.TryGetValue(line.Slot, out KeepStockRecipe recipe))
            {
                return AutoWorkUpkeepRefused(AutoWorkKind.KeepStock, now, "no top-up of that order in the last read", d.Lane);
            }
            // The run is started with the current navigationCommand stamp, the same stamp given to
            // autoSession below.
            if (!KeepRun.Begin(line, recipe, navigationCommand, out string reason))
            {
                return AutoWorkUpkeepRefused(AutoWorkKind.KeepStock, now,
                    "keep stock " + line.Item + ": " + reason, d.Lane);
            }
            autoAwayFromPost = false;
            // The 25d * 60d argument evaluates to 1500, passed alongside the decision's units and
            // lane.
            autoSession.Begin(AutoWorkKind.KeepStock, AutoWorkKind.None, now, navigationCommand,
                d.Units, 25d * 60d, d.Lane);
            AutoWorkAnnounce(in d, in f);
            CompanionDiagnostics.Record(body, "autowork", "keep stock: " + KeepStockDescribe(line)
                + "; taking the inputs out of the chests first (lane " + d.Lane + ")");
            return true;
        }
        /// <summary>
        /// Fills the announcement's stock, target and item name from the last read. When the lane
        /// has no line, the caller's values are left as they were.
        /// </summary>
        private void KeepStockAnnounce(in AutoWorkDecision d, ref int stock, ref int target, ref string item)
        {
            KeepStockLine line = KeepStockLineOf(d.Lane);
            if (line == null)
            {
                return;
            }
            stock = line.Stock;
            target = line.Target;
            item = line.Name;
        }
        // "Progress this frame" for the keep-stock job: the run drives itself, and whatever
        // it leaves moving is handed back to the driver (a walk, the baking wait, or nothing).
        private bool KeepStockProgress(float dt, long stamp, Player commander,
            ref AutoWorkProgress progress, out bool moves, out Vector3 at, out float stop, out string status)
        {
            // Every out parameter gets a default first, so the no-run path still returns valid
            // values: the current position and a stop distance of 2.
            moves = false;
            at = transform.position;
            stop = 2f;
            status = "";
            KeepStockRun run = keepRun;
            if (run == null)
            {
                return false;
            }
            // Drive runs only while the run is active. An inactive run just reports its current
            // phase.
            KeepStockPhase phase = run.Active
                ? run.Drive(dt, stamp, commander, out moves, out at, out stop, out status)
                : run.Phase;
            progress.Executing = run.Active;
            progress.Units = run.Made;
            // Only ever sets CommandReplaced; this method never clears it.
            if (run.CookReplaced)
            {
                progress.CommandReplaced = true;
            }
            // True only while the run is active and not in the Cook phase. During Cook, or after
            // the run ends, it returns false.
            return run.Active && phase != KeepStockPhase.Cook;
        }

        // Checked at most twice a second: the switches and rights can change under a running run.
        private bool KeepStockYield()
        {
            // autoYieldCheckAt limits this to one check per 0.5 s. Between checks it reports no
            // yield.
            if (Time.timeAsDouble < autoYieldCheckAt)
            {
                return false;
            }
            autoYieldCheckAt = Time.timeAsDouble + 0.5;
            AutoWorkRights kept = AutonomousWorkChooser.RightFor(AutoWorkKind.KeepStock);
            // Work continues only if both switches are on and every bit of the job's right is
            // granted, not just some, and no player order is waiting.
            if (AutoWorkSettings.Enabled && KeepStockSettings.Enabled
                && (AutoWorkGranted() & kept) == kept
                && !AutoWorkOrderWaits())
            {
                return false;
            }
            // Cancels the active run, if any, and returns true so the caller ends the job.
            KeepStockStop("a player's order is waiting, or the switch / the right is gone");
            CompanionDiagnostics.Record(body, "autowork", "own KeepStock job ended: a player's order is waiting, or the switch / the right is gone");
            return true;
        }
        private void KeepStockStop(string why)
        {
            // Does nothing without an active run, so stopping twice is harmless.
            if (keepRun == null || !keepRun.Active)
            {
                return;
            }
            keepRun.Cancel(why);
            CompanionDiagnostics.Record(body, "autowork", "keep-stock job stopped: " + why);
        }
        /// <summary>
        /// Closes the run for a job end. It cancels the run if still active, keeps a summary in
        /// keepEnd for the report, and speaks once only when something was made. The text key
        /// depends on whether any of it was deposited.
        /// </summary>
        private void KeepStockFinish(AutoWorkEnd end)
        {
            KeepStockRun run = keepRun;
            if (run == null)
            {
                return;
            }
            if (run.Active)
            {
                run.Cancel("the job ended (" + end + ")");
            }
            keepEnd = end + ": " + run.Item + " +" + run.Made + " (deposited " + run.Deposited + ")"
                      + (run.Note.Length > 0 ? "; " + run.Note : "");
            CompanionDiagnostics.Record(body, "keepstock", "end " + keepEnd);
            if (run.Made > 0)
            {
                AutoWorkSayOnce(KeepStockTexts.Format(
                    run.Deposited > 0 ? "keepstock.say.done" : "keepstock.say.kept",
                    CompanionLocalization.Text,
                    KeepStockWorld.DisplayName(run.Item), run.Made));
            }
        }
        // Report lines: the standing orders and what the run knows in one place.
        internal List<string> KeepStockReport()
        {
            List<string> lines = new List<string>();
            double now = Time.timeAsDouble;
            bool book = KeepStockWorld.Load(body, out KeepStockBook orders);
            lines.Add("orders: " + (!book
                                       ? "the saved text cannot be read (another version saved it); \"stop keeping anything stocked\" clears it"
                                       : orders.Count == 0
                                           ? "none"
                                           : string.Join("; ", orders.Orders.Select((o, i) =>
                                               (i + 1) + ". " + o.Item + " x" + o.Target + " (" + o.Method + ")"))));
            // Here the economy right shows yes when any bit of the job's right is granted.
            lines.Add("right: economy autonomy " + ((AutoWorkGranted() & AutonomousWorkChooser.RightFor(AutoWorkKind.KeepStock)) != 0 ? "yes" : "no")
                      + ", cooking " + (CompanionCooking.PermittedFor(body) ? "yes" : "no") + " (cook lines only)");
            lines.Add("last read: " + (keepRead.Length > 0 ? keepRead : "nothing read yet (the chooser reads only when the companion is idle at home)"));
            lines.Add(keepRun != null && keepRun.Active
                          ? "in flight: " + keepRun.Item + " " + keepRun.Phase + " (slot " + (keepRun.Slot + 1) + "), made so far " + keepRun.Made
                          : "nothing in flight");
            List<string> backoff = new List<string>();
            // Back-off is checked for the first five slots through their chooser lanes, and only
            // slots with a remaining wait or past failures are listed, numbered from 1.
            for (int slot = 0; slot < 5; slot++)
            {
                int lane = AutonomousWorkChooser.KeepStockLane(slot);
                double wait = autoLedger.CooldownRemaining(AutoWorkKind.KeepStock, now, lane);
                int failures = autoLedger.Failures(AutoWorkKind.KeepStock, lane);
                if (wait > 0 || failures > 0)
                {
                    backoff.Add("slot " + (slot + 1) + " failures=" + failures + " wait=" + wait.ToString("0") + " s");
                }
            }
            lines.Add(backoff.Count == 0 ? "back-off: none" : "back-off: " + string.Join("; ", backoff));
            // The last end appears only after KeepStockFinish has run at least once.
            if (keepEnd.Length > 0)
            {
                lines.Add("last end: " + keepEnd);
            }
            return lines;
        }
        internal void MvCatchUpReset()
        {
            // Clears the stuck timer, so stuck time is measured again from zero.
            mvCatchTracker.Reset();
        }
        /// <summary>
        /// Returns false at once when the catch-up setting is off. Any exception from the drive is
        /// reported through MovementSettings.Fault and logged, and also returns false.
        /// </summary>
        private bool MvCatchUpEarly(float dt, Player commander)
        {
            if (!MovementExtraSettings.CatchUp)
            {
                return false;
            }
            try
            {
                return MvCatchUpDrive(commander);
            }
            catch (Exception ex)
            {
                MovementSettings.Fault();
                CompanionDiagnostics.Record(body, "movement-fault", "catch-up: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
        // Moves the companion next to the commander once it has been stuck and out of sight
        // long enough; every refusal is logged with its reason.
        private bool MvCatchUpDrive(Player commander)
        {
            float now = Time.time;
            Vector3 npcPos = transform.position;
            Vector3 commanderPos = commander.transform.position;
            float dist = Vector3.Distance(npcPos, commanderPos);
            // Distress means the companion is farther than 4.6 m and is not deliberately holding
            // its follow position. Observe turns this into stuck seconds.
            bool distressed = !holdingFollowPosition && dist > 4.6f;
            float stuckFor = mvCatchTracker.Observe(now, distressed, dist);
            CompanionPortalFollow portalFollow = Portal;
            // CommanderPresent and SafePointFound start as true. The safe point is actually looked
            // for later, and its failure is logged as NoSafePoint.
            CatchUpFacts facts = new CatchUpFacts
            {
                Enabled = true,
                FollowMode = body.Mode == CompanionMode.Follow,
                Executor = m_nview.IsValid() && m_nview.IsOwner() && portalFollow != null,
                NpcAlive = !body.IsDead(),
                CommanderPresent = true,
                CommanderAlive = !commander.IsDead(),
                CommanderTeleporting = commander.IsTeleporting(),
                Danger = PortalDangerNow || MvDanger,
                OnShip = body.GetStandingOnShip() != null || commander.GetStandingOnShip() != null
                         || commander.GetControlledShip() != null,
                Swimming = body.IsSwimming(),
                NpcY = npcPos.y,
                CommanderY = commanderPos.y,
                DistanceToCommander = dist,
                StuckSeconds = stuckFor,
                SecondsSinceLastCatchUp = now - mvCatchAt,
                SafePointFound = true,
                InActiveArea = ZNetScene.instance != null && ZNetScene.InActiveArea(npcPos, commanderPos),
            };
            // Checked before any rule or log, so a companion stuck 14.9 s, or not distressed,
            // returns quietly.
            if (stuckFor < 15f || !distressed)
            {
                return false;
            }
            // The first evaluation treats the commander as unseen without a linecast, so any other
            // failing rule refuses before the physics query is paid.
            facts.CommanderVisible = false;
            if (CatchUpRules.Evaluate(in facts) != CatchUpReason.None)
            {
                MvCatchUpLog(now, CatchUpRules.Evaluate(in facts));
                return false;
            }
            int sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // Linecast returns true when a collider on these layers blocks the line, so visible
            // means nothing was hit between the two center points.
            facts.CommanderVisible = !Physics.Linecast(body.GetCenterPoint(), commander.GetCenterPoint(),
                sightMask, QueryTriggerInteraction.Ignore);
            if (CatchUpRules.Evaluate(in facts) != CatchUpReason.None)
            {
                MvCatchUpLog(now, CatchUpRules.Evaluate(in facts));
                return false;
            }
            if (portalFollow.CatchUpHeldByPortal(npcPos, commanderPos))
            {
                MvCatchUpLog(now, CatchUpReason.PortalRule);
                return false;
            }
            if (!MvCatchUpPoint(commander, out Vector3 safePoint))
            {
                MvCatchUpLog(now, CatchUpReason.NoSafePoint);
                // Backdates the last catch-up so the next evaluation sees 60 − 10 = 50
                // seconds already elapsed rather than zero.
                mvCatchAt = now - 60f + 10f;
                return false;
            }
            // The facing is flattened to the horizontal. When the safe point is within 0.1 m of
            // the commander (squared distance 0.01), the current rotation is kept.
            Vector3 facing = commander.transform.position - safePoint;
            facing.y = 0f;
            Quaternion rotation = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing.normalized) : transform.rotation;
            // Movement, combat and the path-retry state are cleared before and after the move, so
            // failures from the old position do not carry over.
            StopMoving();
            moving = false;
            body.StopCombat();
            portalFollow.MvCatchUpMove(safePoint, rotation);
            // Stamping the move time and resetting the tracker makes the next catch-up need a
            // fresh 15 s of stuck time.
            mvCatchAt = now;
            mvCatchTracker.Reset();
            pathFailures = 0;
            retryDelay = 0f;
            recoveryActive = false;
            // Progress restarts from the new distance between the safe point and the commander.
            progress.Reset(Vector3.Distance(safePoint, commanderPos));
            string line = MovementTranslationDefaults.Text("move.catchup",
                "Застрял и 15 секунд не видел тебя: перехожу к тебе (включена настройка FollowStuckTeleport)",
                "Stuck and out of sight for 15 seconds: moving next to you (the FollowStuckTeleport setting is on)");
            body.Status = line;
            CompanionDiagnostics.Record(body, "movement-catchup", "moved next to the commander; was "
                + dist.ToString("0.0", CultureInfo.InvariantCulture) + " m away, stuck "
                + stuckFor.ToString("0.0", CultureInfo.InvariantCulture) + " s, out of sight");
            // The event key includes the rounded time; a move at 123.6 s gives "catchup:124".
            body.GetComponent<CompanionDialogue>()?.RecordVerifiedGameEvent("catchup:" + Mathf.RoundToInt(now),
                MemoryGameEvent.RouteBlocked, body.Commander, line);
            return true;
        }
    }
}
