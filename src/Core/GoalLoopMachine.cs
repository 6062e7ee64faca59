/*
 * Runs a companion's harvest-and-deliver goal one tick at a time. Step reads one GoalObservation,
 * changes the GoalLoopGoal in place and returns one GoalCommand for the caller to carry out. It
 * checks terminal goals, interrupts, pause, the time budget, wind-down and staging first, and then
 * hands off to Harvest, Deliver or ReturnStep by phase. StartPortion and StartTrip are only
 * requests: the goal takes ownership only when the caller reports acceptance through PortionArmed
 * or TripStarted, or reports a refusal through PortionRefused or TripRefused. Resume lifts a pause
 * or block, and BeginWind and WindFor set up a wind-down that Step then follows while the
 * observation carries a WindDown kind. ReconcileClock is one timer shared by every bounded wait,
 * so the code resets it at each handoff.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class GoalLoopMachine
    {
        /// <summary>
        /// Limits how long a wind-down waits for a busy executor or an out-of-range container
        /// before WindEnd. It is a fixed 15 s, shorter than the 60 s reconcile waits, and Limit
        /// does not scale it.
        /// </summary>
        public const double WindWaitSeconds = 15.0;

        public static bool Quiet(GoalLoopGoal g)
        {
            // Checks only Active, not the phase.
            return !g.Active;
        }

        // Extensions scale every relative wall and budget.
        private static double Limit(double baseValue, GoalLoopGoal g)
        {
            // With 2 extensions, the 14400 s time budget becomes 14400 * 3 = 43200 s.
            return baseValue * (1 + g.Extensions);
        }

        private static int Limit(int baseValue, GoalLoopGoal g)
        {
            // Resume allows at most 3 extensions, so the 40 portion and trip budgets go no higher
            // than 40 * 4 = 160.
            return baseValue * (1 + g.Extensions);
        }

        private static bool HoldsLoad(GoalLoopGoal g, in GoalObservation o, int remaining)
        {
            // When this is true, Harvest and Return keep gathering instead of delivering early. It
            // needs four things: the observation asks to defer delivery, work remains, the last
            // portion made progress, and at least one more item fits.
            return o.DeferDelivery && remaining > 0 && g.NoProgress == 0
                   && GoalLoopRules.Capacity(o.Carry) >= 1;
        }

        private static bool UnderTripLine(GoalLoopGoal g, in GoalObservation o)
        {
            // A TripLoad of zero or less turns the trip line off. Otherwise holding stops at the
            // line: with TripLoad 10 and 10 carried, the load goes to Deliver.
            return o.TripLoad <= 0 || GoalLoopRules.Carried(g, o.Held) < o.TripLoad;
        }

        public static GoalCommand Step(GoalLoopGoal g, in GoalObservation o)
        {
            if (g == null) throw new ArgumentNullException(nameof(g));
            // Every call on a terminal goal reports again without changing state: Done as Finish,
            // and any other terminal phase as Cancelled.
            if (g.Terminal)
                return GoalCommand.Of(g.Phase == GoalPhase.Done
                                          ? GoalCommandKind.Finish
                                          : GoalCommandKind.Cancelled);

            // Interrupts are checked before the pause gate, so Cancel and Death still reach a
            // paused or blocked goal.
            if (o.Interrupt != GoalInterrupt.None) return Interrupt(g, o);
            // A paused or blocked goal waits without adding to ActiveSeconds. Only Resume, an
            // interrupt or BeginWind changes it.
            if (g.Paused || g.Phase == GoalPhase.Blocked)
                return GoalCommand.Of(GoalCommandKind.Wait);

            // Clamps dt to 0..5 s. NaN or negative input adds nothing, and a 30 s hitch counts as
            // only 5 s on every clock.
            double dt = double.IsNaN(o.Dt) || o.Dt < 0.0
                ? 0.0 : Math.Min(o.Dt, 5.0);
            g.ActiveSeconds += dt;
            bool wind = o.WindDown != GoalWindDown.None;
            // By default 14400 s is four hours of active time. It is not checked during a
            // wind-down, so winding down can run past the budget.
            if (!wind && g.ActiveSeconds > Limit(14400.0, g)) return Stop(g, GoalBlock.TimeBudget);
            // A finished trip with no armed trip means the caller and the goal disagree about the
            // trip, so the goal blocks as Inconsistent.
            if (o.TripFinished && !g.TripActive) return Stop(g, GoalBlock.Inconsistent);

            // The shared wind-down step runs ahead of the normal phases; the
            // time budget is not charged while winding down.
            if (wind)
                return Wind(g, o, dt);

            // A pending staging placement holds the loop while no trip or
            // portion is in flight.
            if (o.StagingPending && !g.TripActive && g.PortionToken == 0L)
            {
                // The clock resets here so time spent waiting on staging does not count toward a
                // later bounded wait.
                g.ReconcileClock = 0.0;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }

            // Any other phase simply waits.
            switch (g.Phase)
            {
                case GoalPhase.Harvest: return Harvest(g, o, dt);
                case GoalPhase.Deliver: return Deliver(g, o, dt);
                case GoalPhase.Return: return ReturnStep(g, o, dt);
                default: return GoalCommand.Of(GoalCommandKind.Wait);
            }
        }

        private static GoalCommand Interrupt(GoalLoopGoal g, in GoalObservation o)
        {
            // Items gathered before the interrupt are credited first so they are not lost. Marking
            // a live portion as interrupted stops its close in Harvest from counting as no
            // progress.
            GoalLoopRules.CreditPortion(g, o.PortionCollected);
            if (g.PortionToken != 0L) g.PortionInterrupted = true;
            if (o.Interrupt == GoalInterrupt.Cancel)
            {
                g.Phase = GoalPhase.Cancelled;
                g.Paused = false;
                g.PauseReason = GoalInterrupt.None;
                g.Block = GoalBlock.None;
                g.PortionToken = 0L;
                g.PortionLimit = 0;
                g.PortionCredited = 0;
                g.PortionInterrupted = false;
                return GoalCommand.Of(GoalCommandKind.Cancelled);
            }

            // An interrupt does not pause a blocked goal. The goal stays blocked but still gets a
            // Pause command.
            if (!g.Paused && g.Phase != GoalPhase.Blocked)
            {
                g.Paused = true;
                g.PauseReason = o.Interrupt;
            }
            else if (g.Paused && o.Interrupt == GoalInterrupt.Death)
            {
                // Death can arrive while already paused; the stronger
                // interrupt wins without creating a second suspension.
                g.PauseReason = GoalInterrupt.Death;
            }
            // A paused goal reports its stored reason, so a Death pause stays Death when a weaker
            // interrupt arrives later. A blocked goal reports the interrupt it just received.
            return new GoalCommand { Kind = GoalCommandKind.Pause, Interrupt = g.Paused ? g.PauseReason : o.Interrupt };
        }

        public static bool Resume(GoalLoopGoal g, out bool extended)
        {
            extended = false;
            // Null and terminal goals cannot be resumed.
            if (g == null || g.Terminal) return false;
            if (g.Phase == GoalPhase.Blocked)
            {
                GoalBlock b = g.Block;
                // Budget blocks need an extension to resume, and each extension scales every
                // Limit. With three extensions already used, the resume is refused and the goal
                // stays blocked. Other kinds of block resume with no extension.
                if (b == GoalBlock.TimeBudget || b == GoalBlock.TripBudget || b == GoalBlock.PortionBudget)
                {
                    if (g.Extensions >= 3) return false;
                    g.Extensions++;
                    extended = true;
                }
                g.LastBlock = b;
                g.Block = GoalBlock.None;
                // The goal resumes in Deliver if a trip is still armed, otherwise in Harvest,
                // whatever phase it was blocked from.
                g.Phase = g.TripActive ? GoalPhase.Deliver : GoalPhase.Harvest;
                g.NoProgress = 0;
            }
            // A goal that is paused but not blocked keeps its phase; only the pause and the two
            // clocks reset.
            g.Paused = false;
            g.PauseReason = GoalInterrupt.None;
            g.ReturnClock = 0.0;
            g.ReconcileClock = 0.0;
            return true;
        }

        public static void DropPortion(GoalLoopGoal g)
        {
            // Clears portion ownership without crediting anything. Every caller credits the
            // collected count first.
            if (g == null) return;
            g.PortionToken = 0L;
            g.PortionLimit = 0;
            g.PortionCredited = 0;
            g.PortionInterrupted = false;
        }

        public static GoalCommand Stop(GoalLoopGoal g, GoalBlock reason)
        {
            g.Phase = GoalPhase.Blocked;
            // A None reason becomes NoProgress, so a blocked goal always has a reason. LastBlock
            // keeps it after Resume clears Block.
            g.Block = reason == GoalBlock.None ? GoalBlock.NoProgress : reason;
            g.LastBlock = g.Block;
            g.Paused = false;
            g.PauseReason = GoalInterrupt.None;
            return GoalCommand.Of(GoalCommandKind.Block);
        }

        private static GoalBlock BlockFor(GoalPortionStop stop)
        {
            // Maps the executor's reason for stopping a portion to a block. Any unlisted stop
            // becomes NoProgress.
            switch (stop)
            {
                case GoalPortionStop.NoTool: return GoalBlock.NoTool;
                case GoalPortionStop.NothingFound: return GoalBlock.NothingFound;
                case GoalPortionStop.NoPath: return GoalBlock.NoPath;
                case GoalPortionStop.NoCapacity: return GoalBlock.NoCapacity;
                default: return GoalBlock.NoProgress;
            }
        }

        private static GoalCommand WaitBounded(GoalLoopGoal g, double dt, GoalBlock reason)
        {
            // Adds to the shared ReconcileClock and blocks once waiting passes 60 s. At 5 s per
            // call, the 13th call reaches 65 s and blocks.
            g.ReconcileClock += dt;
            return g.ReconcileClock > 60.0 ? Stop(g, reason) : GoalCommand.Of(GoalCommandKind.Wait);
        }

        private static GoalCommand Harvest(GoalLoopGoal g, in GoalObservation o, double dt)
        {
            // An accepted trip is still in flight; settle it in Deliver first.
            if (g.TripActive)
            {
                g.Phase = GoalPhase.Deliver;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }

            if (g.PortionToken != 0L)
            {
                // If more was collected than the portion allowed, the excess is still credited,
                // then the portion is dropped and the goal blocks as Oversized.
                if (o.PortionCollected > g.PortionLimit)
                {
                    GoalLoopRules.CreditPortion(g, o.PortionCollected);
                    DropPortion(g);
                    return Stop(g, GoalBlock.Oversized);
                }
                // gained is the fresh credit from this tick. It is what resets the stall clock in
                // Stalled.
                int gained = GoalLoopRules.CreditPortion(g, o.PortionCollected);
                // A superseded portion keeps its token but is marked interrupted. After Resume,
                // Harvest closes it without counting it as no progress.
                if (o.PortionSuperseded)
                {
                    g.PortionInterrupted = true;
                    g.Paused = true;
                    g.PauseReason = GoalInterrupt.NewCommand;
                    return new GoalCommand { Kind = GoalCommandKind.Pause, Interrupt = GoalInterrupt.NewCommand };
                }

                // Keeps waiting while the executor says the portion is live, the limit is not
                // reached and no stall is detected.
                if (o.PortionActive && g.PortionCredited < g.PortionLimit
                    && !Stalled(g, o, dt, gained))
                {
                    return GoalCommand.Of(GoalCommandKind.Wait);
                }

                // Takes the credited count and interrupted flag before clearing ownership, because
                // the no-progress decision needs them.
                int credited = g.PortionCredited;
                bool interrupted = g.PortionInterrupted;
                g.PortionToken = 0L;
                g.PortionLimit = 0;
                g.PortionCredited = 0;
                g.PortionInterrupted = false;
                if (credited == 0)
                {
                    // Only an empty portion that was not interrupted counts. The first one sets
                    // NoProgress to 1 and the loop starts another; a second in a row blocks with
                    // the executor's stop reason.
                    if (!interrupted) g.NoProgress++;
                    if (!interrupted && g.NoProgress >= 2) return Stop(g, BlockFor(o.PortionStop));
                }
                else
                {
                    // Any progress resets the consecutive no-progress counter.
                    g.NoProgress = 0;
                }
            }

            // Runs before Remaining and Deliverable so those counts read the reconciled goal.
            GoalLoopRules.ReconcileLost(g, o.Held);

            // Take this observation's chest stock into the goal's belief before
            // any gate below reads Remaining or Deliverable.
            if (g.Mode == GoalQuantityMode.TargetStock && o.ChestStock >= 0)
                g.StockSeen = o.ChestStock;

            int remaining = GoalLoopRules.Remaining(g, o.Held, o.ChestStock);
            int deliverable = GoalLoopRules.Deliverable(g, o.Held, o.ChestStock);
            bool holdForLoad = HoldsLoad(g, o, remaining) && UnderTripLine(g, o);

            // Anything deliverable goes to Deliver unless the load is being held for more
            // gathering.
            if (deliverable > 0 && !holdForLoad)
            {
                g.Phase = GoalPhase.Deliver;
                g.ReconcileClock = 0.0;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }

            // Complete may still wait for chest stock, or send a short target-stock goal back to
            // Harvest.
            if (remaining == 0)
                return Complete(g, o, dt);

            // Never begin a new portion while the executor is busy or the
            // anchor distance is unknown.
            if (o.ExecutorBusy) return WaitBounded(g, dt, GoalBlock.ExecutorBusy);
            // PortionSize combines remaining work with free carry space. A size below 1 means
            // nothing fits, so the goal blocks as NoCapacity.
            int capacity = GoalLoopRules.Capacity(o.Carry);
            int size = GoalLoopRules.PortionSize(remaining, capacity);
            if (size < 1) return Stop(g, GoalBlock.NoCapacity);
            // Portions goes up in PortionArmed, so this budget counts accepted portions, not
            // requests.
            if (g.Portions >= Limit(40, g)) return Stop(g, GoalBlock.PortionBudget);

            // Beyond 6 m from the anchor, the companion walks back before it starts a portion.
            if (!float.IsNaN(o.DistanceToAnchor) && o.DistanceToAnchor > 6f)
            {
                g.Phase = GoalPhase.Return;
                g.ReturnClock = 0.0;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }
            // A NaN distance means the anchor distance is unknown. It gets the same bounded 60 s
            // wait as a busy executor.
            if (float.IsNaN(o.DistanceToAnchor)) return WaitBounded(g, dt, GoalBlock.ExecutorBusy);
            // The request carries the portion size. Ownership is recorded only when the caller
            // confirms with PortionArmed.
            return GoalCommand.Of(GoalCommandKind.StartPortion, size);
        }

        // A portion is live but no fresh credit has arrived.  Fresh credit
        // resets the stall clock; otherwise the clock runs until the stall
        // window passes.
        private static bool Stalled(GoalLoopGoal g, in GoalObservation o, double dt, int fresh)
        {
            double stallSeconds = o.PortionStallSeconds;
            // A non-finite or non-positive stall window turns stall detection off, and the portion
            // waits on the executor alone.
            if (double.IsNaN(stallSeconds) || double.IsInfinity(stallSeconds)
                                           || stallSeconds <= 0.0)
            {
                g.ReconcileClock = 0.0;
                return false;
            }
            if (fresh > 0)
            {
                g.ReconcileClock = 0.0;
                return false;
            }
            g.ReconcileClock += dt;
            // With a 10 s window and dt 4, the clock reads 4, 8, then 12. The third tick counts as
            // a stall and resets the clock.
            if (g.ReconcileClock <= stallSeconds) return false;

            g.ReconcileClock = 0.0;
            return true;
        }

        /// <summary>
        /// Record portion ownership after the executor has accepted the
        /// planned request.  A portion is 1..20 items; the portion counter
        /// saturates at 1000000.
        /// </summary>
        public static bool PortionArmed(GoalLoopGoal g, long token, int limit, long ownCommand)
        {
            // Refuses while another portion is owned, outside Harvest, or with a non-positive
            // token or command. The limit must be between 1 and 20.
            if (g == null || !g.Active || g.Phase != GoalPhase.Harvest || g.PortionToken != 0L
                || token <= 0L || ownCommand <= 0L
                || limit < 1 || limit > 20) return false;
            g.PortionToken = token;
            g.PortionLimit = limit;
            g.PortionCredited = 0;
            g.PortionInterrupted = false;
            g.OwnCommand = ownCommand;
            g.Portions = (int)Math.Min(1000000L, g.Portions + 1L);
            // The new portion starts with a fresh stall window.
            g.ReconcileClock = 0.0;
            return true;
        }

        public static GoalCommand PortionRefused(GoalLoopGoal g, bool hard,
                                                 GoalBlock reason, double dt = 0.0)
        {
            // A hard refusal blocks at once. A soft one waits up to 60 s, and it clamps dt itself
            // because this call does not go through Step.
            return hard ? Stop(g, reason) : WaitBounded(g, ClampDt(dt), reason);
        }

        private static GoalCommand Deliver(GoalLoopGoal g, in GoalObservation o, double dt)
        {
            // A trip is armed: settle the in-flight trip first.
            if (g.TripActive) return TripStep(g, o, dt);

            // Runs before Deliverable and Remaining so those counts read the reconciled goal.
            GoalLoopRules.ReconcileLost(g, o.Held);

            // Take this observation's chest stock into the goal's belief before
            // any gate below reads Deliverable.
            if (g.Mode == GoalQuantityMode.TargetStock && o.ChestStock >= 0)
                g.StockSeen = o.ChestStock;

            int deliverable = GoalLoopRules.Deliverable(g, o.Held, o.ChestStock);
            // With nothing to deliver, the goal completes if no work remains and otherwise walks
            // back to the anchor to gather more.
            if (deliverable == 0)
            {
                if (GoalLoopRules.Remaining(g, o.Held, o.ChestStock) == 0)
                    return Complete(g, o, dt);
                g.Phase = GoalPhase.Return;
                g.ReturnClock = 0.0;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }

            if (o.ExecutorBusy) return WaitBounded(g, dt, GoalBlock.ExecutorBusy);

            switch (o.Container)
            {
                case GoalContainerState.Available:
                    // Trips goes up in TripStarted, so this budget counts accepted trips.
                    if (g.Trips >= Limit(40, g)) return Stop(g, GoalBlock.TripBudget);
                    return GoalCommand.Of(GoalCommandKind.StartTrip, deliverable);
                // If consent was given and a destination key is already bound, the failure is
                // reported as StagingFailed rather than NeedContainer.
                case GoalContainerState.NoneInRange:
                    // Without a container in range, staging one needs the
                    // player's consent and happens at most once.
                    return g.StagingConsent && !g.StagingPlaced
                        ? GoalCommand.Of(GoalCommandKind.NeedStaging, deliverable)
                        : Stop(g, g.StagingConsent && g.DestinationKey.Length > 0
                            ? GoalBlock.StagingFailed : GoalBlock.NeedContainer);
                case GoalContainerState.Full:
                    return Stop(g, GoalBlock.ContainerFull);
                case GoalContainerState.Missing:
                    return Stop(g, GoalBlock.ContainerMissing);
                default:
                    // Any other container state gets the bounded 60 s wait.
                    return WaitBounded(g, dt, GoalBlock.ExecutorBusy);
            }
        }

        /// <summary>
        /// The coordinator accepted a delivery trip.  The machine guards
        /// <c>Phase == Deliver &amp;&amp; !TripActive</c>; a second trip cannot
        /// be armed while one is in flight.
        /// </summary>
        public static bool TripStarted(GoalLoopGoal g, int heldBefore,
                                       int chestBefore, string chestKey)
        {
            // heldBefore must be 1..1000000, chestBefore 0..1000000, and the chest key must pass
            // ValidKey.
            if (g == null || !g.Active || g.Phase != GoalPhase.Deliver || g.TripActive
                || heldBefore < 1 || heldBefore > 1000000 || chestBefore < 0
                || chestBefore > 1000000
                || !GoalLoopRules.ValidKey(chestKey, false)) return false;
            g.TripActive = true;
            // These values are the baseline for settling the trip. ApplyTrip clears them to -1 and
            // an empty key.
            g.TripHeldBefore = heldBefore;
            g.TripChestBefore = chestBefore;
            g.TripChestKey = chestKey;
            g.Trips = (int)Math.Min(1000000L, g.Trips + 1L);
            g.ReconcileClock = 0.0;
            return true;
        }

        public static GoalCommand TripRefused(GoalLoopGoal g, bool hard, GoalBlock reason, double dt = 0.0)
        {
            // Handles a refused trip the same way PortionRefused handles a refused portion.
            return hard ? Stop(g, reason) : WaitBounded(g, ClampDt(dt), reason);
        }

        private static double ClampDt(double dt)
        {
            // Uses the same 0..5 s clamp as Step.
            return double.IsNaN(dt) || dt < 0.0 ? 0.0 : Math.Min(dt, 5.0);
        }

        private static GoalCommand TripStep(GoalLoopGoal g, in GoalObservation o, double dt)
        {
            if (o.TripFinished)
            {
                // A reported count is kept between 0 and the held snapshot, so reporting 15 moved
                // with 12 held credits 12.
                int moved = Math.Max(0, Math.Min(o.TripMoved, g.TripHeldBefore));
                return ApplyTrip(g, o, moved, o.TripOutcome);
            }
            if (o.TripRunning)
            {
                // While the executor reports the trip running, the clock stays at zero and this
                // wait never times out.
                g.ReconcileClock = 0.0;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }
            // No finished or running trip: reconcile from the observed delta,
            // bounded like a reconcile wait.
            int v = GoalLoopRules.VerifiedTripMoved(g, o.Held, o.ChestStock, out bool known);
            if (known) return ApplyTrip(g, o, v, GoalTripOutcome.None);
            g.ReconcileClock += dt;
            return g.ReconcileClock > 60.0 ? Stop(g, GoalBlock.Unverified) : GoalCommand.Of(GoalCommandKind.Wait);
        }

        private static GoalCommand ApplyTrip(GoalLoopGoal g, in GoalObservation o,
                                             int moved, GoalTripOutcome outcome)
        {
            // Deliver mode may count everything that was held. Other modes also cap the count at
            // CreditedCarry.
            int sendCap = g.Mode == GoalQuantityMode.Deliver
                ? g.TripHeldBefore
                : Math.Min(g.TripHeldBefore, GoalLoopRules.CreditedCarry(g));
            // absorbed keeps the uncapped count so an unload wind-down can tell whether the chest
            // took anything.
            int absorbed = moved;
            moved = Math.Max(0, Math.Min(moved, sendCap));
            // Delivered saturates at 1000000 and does not overflow.
            g.Delivered = (int)Math.Min(1000000L, (long)g.Delivered + moved);
            // Trip state is cleared before any outcome check, so no return path below leaves a
            // trip armed.
            g.TripActive = false;
            g.TripHeldBefore = -1;
            g.TripChestBefore = -1;
            g.TripChestKey = "";
            g.ReconcileClock = 0.0;
            // Updates StockSeen in any mode whenever the chest stock is known.
            if (o.ChestStock >= 0) g.StockSeen = o.ChestStock;
            if (outcome == GoalTripOutcome.Inconsistent) return Stop(g, GoalBlock.Inconsistent);
            if (moved == 0)
            {
                // An unload wind-down counts a trip as progress while the chest
                // still absorbed items; otherwise two failures in a row block.
                if (o.WindDown != GoalWindDown.Unload || absorbed <= 0)
                {
                    g.NoProgress++;
                    // Two empty trips in a row block. The reason is ContainerFull when the
                    // container reports full, otherwise NoProgress.
                    if (g.NoProgress >= 2)
                        return Stop(g, o.Container == GoalContainerState.Full
                            ? GoalBlock.ContainerFull : GoalBlock.NoProgress);
                    return GoalCommand.Of(GoalCommandKind.Wait);
                }
            }
            g.NoProgress = 0;
            int deliverable = GoalLoopRules.Deliverable(g, o.Held, o.ChestStock);
            int remaining = GoalLoopRules.Remaining(g, o.Held, o.ChestStock);
            // Stays in Deliver so the next tick opens another trip for what is left.
            if (deliverable > 0) return GoalCommand.Of(GoalCommandKind.Wait);
            // Passes dt 0 so a bounded stock wait does not advance the clock here.
            if (remaining == 0) return Complete(g, o, 0.0);
            g.Phase = GoalPhase.Return;
            g.ReturnClock = 0.0;
            return GoalCommand.Of(GoalCommandKind.Wait);
        }

        /// <summary>
        /// The coordinator verified the staged destination: bind the goal to
        /// it and let Deliver open a normal container trip next scan.
        /// </summary>
        public static void StagingReady(GoalLoopGoal g, string chestKey)
        {
            // Unlike the other entry points, this throws for a null goal or invalid key instead of
            // returning false.
            if (g == null || !GoalLoopRules.ValidKey(chestKey, false))
                throw new ArgumentException("Invalid staging key");
            // Once StagingPlaced is set, Deliver's NoneInRange case blocks instead of asking for
            // staging again.
            g.StagingPlaced = true;
            g.DestinationKey = chestKey;
            g.ReconcileClock = 0.0;
        }

        /// <summary>
        /// Classify a block by the phase it was raised in: decide whether the
        /// carried load is delivered, unloaded, or simply released.
        /// </summary>
        public static GoalWindDown WindFor(GoalBlock block, GoalPhase phaseBefore,
                                           int deliverable, int held)
        {
            // From Deliver, only a time-budget block with something deliverable winds down to
            // deliver it.
            if (phaseBefore == GoalPhase.Deliver)
                return block == GoalBlock.TimeBudget && deliverable > 0
                    ? GoalWindDown.Block : GoalWindDown.None;
            if (phaseBefore == GoalPhase.Harvest || phaseBefore == GoalPhase.Return)
            {
                // Only the no-capacity case with nothing deliverable unloads.
                if (block == GoalBlock.NoCapacity && deliverable < 1 && held > 0)
                    return GoalWindDown.Unload;
                // Apart from the unload case, Harvest and Return wind down only when there is
                // something deliverable.
                if (deliverable < 1) return GoalWindDown.None;
                switch (block)
                {
                    case GoalBlock.NoTool:
                    case GoalBlock.NothingFound:
                    case GoalBlock.NoPath:
                    case GoalBlock.NoCapacity:
                    case GoalBlock.NoProgress:
                    case GoalBlock.PortionBudget:
                    case GoalBlock.TimeBudget:
                    case GoalBlock.ReturnFailed:
                    case GoalBlock.ExecutorBusy:
                        return GoalWindDown.Block;
                    default:
                        return GoalWindDown.None;
                }
            }
            // Blocks raised from any other phase get no wind-down.
            return GoalWindDown.None;
        }

        /// <summary>
        /// Start a wind-down: credit and drop any live portion, move to Deliver
        /// and reset the wind clocks.  Rejected on terminal or paused goals.
        /// </summary>
        public static bool BeginWind(GoalLoopGoal g, int portionCollected)
        {
            if (g == null || g.Terminal || g.Paused) return false;
            // Collected items are credited before the portion is dropped so they still count.
            GoalLoopRules.CreditPortion(g, portionCollected);
            DropPortion(g);
            // Deliver is where Step's wind path continues, settling any armed trip first.
            g.Phase = GoalPhase.Deliver;
            g.Block = GoalBlock.None;
            g.Paused = false;
            g.PauseReason = GoalInterrupt.None;
            // NoProgress is cleared so the wind-down's own empty trips are counted from zero.
            g.NoProgress = 0;
            g.ReconcileClock = 0.0;
            g.ReturnClock = 0.0;
            return true;
        }

        private static int WindLoad(GoalLoopGoal g, in GoalObservation o)
            => o.WindDown == GoalWindDown.Unload
                ? Math.Max(0, o.Held)
                : GoalLoopRules.Deliverable(g, o.Held, o.ChestStock);

        private static GoalCommand Wind(GoalLoopGoal g, in GoalObservation o, double dt)
        {
            // Every wind-down tick keeps the goal in Deliver, whatever phase the caller left it
            // in.
            g.Phase = GoalPhase.Deliver;
            if (g.PortionToken != 0L)
            {
                GoalLoopRules.CreditPortion(g, o.PortionCollected);
                DropPortion(g);
            }

            if (g.TripActive)
            {
                // settling marks a trip that was neither finished nor running, which is the
                // inferred-move path in TripStep.
                bool settling = !o.TripFinished && !o.TripRunning;
                GoalCommand tripStep = TripStep(g, o, dt);
                // Returns straight away while the trip is still armed, or when settling it
                // produced a block or finish.
                if (g.TripActive || tripStep.Kind != GoalCommandKind.Wait) return tripStep;

                // The accepted trip settled; continue in this same frame.
                g.Phase = GoalPhase.Deliver;

                // A trip settled by inferred move does not keep NoProgress set. After a reported
                // empty trip, it stays set and the wind-down ends below.
                if (settling && g.NoProgress > 0) g.NoProgress = 0;

                if (g.NoProgress > 0 || WindLoad(g, o) < 1) return WindEnd(g, o);
            }

            GoalLoopRules.ReconcileLost(g, o.Held);

            // Same stock refresh as Harvest/Deliver before any wind gate.
            if (g.Mode == GoalQuantityMode.TargetStock && o.ChestStock >= 0)
                g.StockSeen = o.ChestStock;

            int load = WindLoad(g, o);
            if (load < 1)
            {
                // An unload never completes the goal. Other wind-downs complete once no work
                // remains.
                if (o.WindDown != GoalWindDown.Unload
                    && GoalLoopRules.Remaining(g, o.Held, o.ChestStock) == 0)
                    return Complete(g, o, dt);
                return WindEnd(g, o);
            }

            if (o.ExecutorBusy) return WindWait(g, o, dt);

            switch (o.Container)
            {
                case GoalContainerState.Available:
                    // Reaching the trip budget ends the wind-down through WindEnd instead of
                    // blocking as TripBudget.
                    if (g.Trips >= Limit(40, g)) return WindEnd(g, o);
                    g.ReconcileClock = 0.0;
                    return GoalCommand.Of(GoalCommandKind.StartTrip, load);
                case GoalContainerState.NoneInRange:
                    // A wind-down never asks for staging; it only waits for a container to come in
                    // range.
                    return WindWait(g, o, dt);
                default:
                    // A full, missing or unknown container ends the wind-down.
                    return WindEnd(g, o);
            }
        }

        // The wind waits at most WindWaitSeconds before ending.
        private static GoalCommand WindWait(GoalLoopGoal g, in GoalObservation o, double dt)
        {
            g.ReconcileClock += dt;
            // With dt 5, the clock reads 5, 10, 15, then 20. The fourth call ends the wind-down,
            // because 20 > 15.
            return g.ReconcileClock > WindWaitSeconds
                ? WindEnd(g, o) : GoalCommand.Of(GoalCommandKind.Wait);
        }

        // The one wind ending: cancel, unload (resume harvesting if capacity
        // is back), or block with the wind's reason.
        private static GoalCommand WindEnd(GoalLoopGoal g, in GoalObservation o)
        {
            g.ReconcileClock = 0.0;
            g.ReturnClock = 0.0;
            switch (o.WindDown)
            {
                case GoalWindDown.Cancel:
                    // Cancel clears the same state as an interrupt Cancel.
                    g.Phase = GoalPhase.Cancelled;
                    g.Paused = false;
                    g.PauseReason = GoalInterrupt.None;
                    g.Block = GoalBlock.None;
                    g.PortionToken = 0L;
                    g.PortionLimit = 0;
                    g.PortionCredited = 0;
                    g.PortionInterrupted = false;
                    return GoalCommand.Of(GoalCommandKind.Cancelled);
                case GoalWindDown.Unload:
                    g.NoProgress = 0;
                    // After an unload, harvesting resumes if there is room to carry again;
                    // otherwise the goal blocks as NoCapacity.
                    if (GoalLoopRules.Capacity(o.Carry) >= 1)
                    {
                        g.Phase = GoalPhase.Harvest;
                        return GoalCommand.Of(GoalCommandKind.Wait);
                    }
                    return Stop(g, GoalBlock.NoCapacity);
                default:
                    // Other wind-downs block with the reason the observation carries, or
                    // NoProgress when it carries none.
                    return Stop(g, o.WindBlock == GoalBlock.None
                        ? GoalBlock.NoProgress : o.WindBlock);
            }
        }

        private static GoalCommand ReturnStep(GoalLoopGoal g, in GoalObservation o, double dt)
        {
            int remaining = GoalLoopRules.Remaining(g, o.Held, o.ChestStock);
            if (GoalLoopRules.Deliverable(g, o.Held, o.ChestStock) > 0)
            {
                // A deliverable load goes to Deliver unless it is being held for more gathering,
                // using the same test as Harvest.
                if (!HoldsLoad(g, o, remaining) || !UnderTripLine(g, o))
                {
                    g.Phase = GoalPhase.Deliver;
                    return GoalCommand.Of(GoalCommandKind.Wait);
                }
            }
            // Keep the return clock bounded while the executor is busy or the
            // anchor distance is unknown.
            if (o.ExecutorBusy) return WaitReturn(g, o, dt, GoalBlock.ExecutorBusy);
            if (float.IsNaN(o.DistanceToAnchor)) return WaitReturn(g, o, dt, GoalBlock.ReturnFailed);
            // 6 m is the same anchor radius Harvest uses.
            if (o.DistanceToAnchor <= 6f)
            {
                g.Phase = GoalPhase.Harvest;
                g.ReturnClock = 0.0;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }

            g.ReturnClock += dt;
            // The limit is 150 s scaled by extensions plus a non-negative allowance, with NaN
            // counted as 0. With one extension and an allowance of 20, the return gives up after
            // 320 s.
            if (g.ReturnClock > Limit(150.0, g) + Math.Max(0.0, double.IsNaN(o.ReturnAllowance)
                                                               ? 0.0 : o.ReturnAllowance))
                return GiveUpReturn(g, o, GoalBlock.ReturnFailed);

            // Repeats the move to the stored anchor on every tick until the companion arrives or
            // gives up.
            return new GoalCommand
            {
                Kind = GoalCommandKind.GoReturn,
                X = g.AnchorX, Y = g.AnchorY, Z = g.AnchorZ
            };
        }

        // A return given up with a deliverable load goes to Deliver instead
        // of blocking.
        private static GoalCommand GiveUpReturn(GoalLoopGoal g, in GoalObservation o, GoalBlock reason)
        {
            // With nothing deliverable, giving up blocks with the given reason.
            if (GoalLoopRules.Deliverable(g, o.Held, o.ChestStock) <= 0)
                return Stop(g, reason);
            g.Phase = GoalPhase.Deliver;
            g.ReturnClock = 0.0;
            g.ReconcileClock = 0.0;
            return GoalCommand.Of(GoalCommandKind.Wait);
        }

        // A lost return gets the same bounded wait as portion/trip stalls
        // before the return is given up.
        private static GoalCommand WaitReturn(GoalLoopGoal g, in GoalObservation o,
                                              double dt, GoalBlock reason)
        {
            g.ReconcileClock += dt;
            // At dt 5, the 13th call brings the clock to 65 s and the return is given up.
            return g.ReconcileClock <= 60.0
                ? GoalCommand.Of(GoalCommandKind.Wait)
                : GiveUpReturn(g, o, reason);
        }

        private static GoalCommand Complete(GoalLoopGoal g, in GoalObservation o, double dt)
        {
            // A target-stock goal cannot complete before its chest stock is known.
            if (g.Mode == GoalQuantityMode.TargetStock && o.ChestStock < 0)
                return WaitBounded(g, dt, GoalBlock.Unverified);

            // A target stock that is still short keeps harvesting.
            if (g.Mode == GoalQuantityMode.TargetStock
                && GoalLoopRules.Remaining(g, o.Held, o.ChestStock) > 0)
            {
                // A short target stock sends the goal back to Harvest instead of finishing it.
                g.Phase = GoalPhase.Harvest;
                return GoalCommand.Of(GoalCommandKind.Wait);
            }

            // Releases portion ownership and pause state when the goal finishes.
            g.Phase = GoalPhase.Done;
            g.Paused = false;
            g.PauseReason = GoalInterrupt.None;
            g.PortionToken = 0L;
            g.PortionLimit = 0;
            g.PortionCredited = 0;
            return GoalCommand.Of(GoalCommandKind.Finish);
        }

        /// <summary>
        /// Pure generation transition used when a new active order replaces
        /// the player's existing goal.  Any still-live predecessor is retired
        /// and its generation saturates rather than wrapping; an absent goal
        /// starts at the first generation.
        /// </summary>
        public static int Supersede(GoalLoopGoal? old)
        {
            if (old == null) return 1;
            // Generation 5 gives 6; 1000000 stays at 1000000.
            int next = old.Generation >= 1000000
                ? 1000000 : old.Generation + 1;
            // A predecessor that is already terminal is left unchanged, but the next generation is
            // still computed from it.
            if (!old.Terminal)
            {
                old.Phase = GoalPhase.Cancelled;
                old.Paused = false;
                old.PauseReason = GoalInterrupt.None;
                old.Block = GoalBlock.None;
                old.PortionToken = 0L;
                old.PortionLimit = 0;
                old.PortionCredited = 0;
            }
            return next;
        }
    }
}
