namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the Unity side has read about a smelter this frame.
    /// </summary>
    public readonly struct SmelterFacts
    {
        /// <summary>Whether the smelter was found.</summary>
        public bool Found { get; }

        /// <summary>What kind of smelter it is.</summary>
        public SmelterSpec Spec { get; }

        /// <summary>What it holds at this moment.</summary>
        public SmelterObservation Obs { get; }

        /// <summary>Distance from the commander to it (NaN if not found).</summary>
        public float Distance { get; }

        /// <summary>Is it visible from the commander.</summary>
        public bool Visible { get; }

        /// <summary>Is it owned by the commander.</summary>
        public bool Owned { get; }

        /// <summary>Whether using it is permitted.</summary>
        public bool Allowed { get; }

        /// <summary>Whether its roof requirement is met.</summary>
        public bool RoofOk { get; }

        /// <summary>Is it blocked in its output (a full shelf, for example).</summary>
        public bool Blocked { get; }

        /// <summary>Has the route to it been proven by the engine from where the commander
        /// stands.</summary>
        public bool RouteReady { get; }

        /// <summary>
        /// routeReady defaults to true, so a caller that does not track routes is never held at the
        /// route gate.
        /// </summary>
        public SmelterFacts(bool found, SmelterSpec spec, SmelterObservation obs, float distance,
            bool visible, bool owned, bool allowed, bool roofOk, bool blocked, bool routeReady = true)
        {
            Found = found;
            Spec = spec;
            Obs = obs;
            Distance = distance;
            Visible = visible;
            Owned = owned;
            Allowed = allowed;
            RoofOk = roofOk;
            Blocked = blocked;
            RouteReady = routeReady;
        }

        /// <summary>Close and visible enough to use.</summary>
        public bool InReach => Found && !float.IsNaN(Distance) && Distance <= 2.5f && Visible;
    }

    /// <summary>
    /// What the engine says about one piece of output: how much it holds, how far it is, when it
    /// appeared, and whether the inventory can take it.
    /// </summary>
    public readonly struct SmeltDropFact
    {
        /// <summary>Its index among the drops.</summary>
        public int Index { get; }

        /// <summary>How many units it holds.</summary>
        public int Units { get; }

        /// <summary>Distance from the commander.</summary>
        public float Distance { get; }

        /// <summary>When it appeared, on the Valheim clock.</summary>
        public double SpawnSeconds { get; }

        /// <summary>Whether it can be picked up.</summary>
        public bool Pickable { get; }

        /// <summary>Whether the whole of it fits in the inventory right now.</summary>
        public bool Fits { get; }

        /// <summary>Whether its route has been proven by the engine.</summary>
        public bool RouteReady { get; }

        /// <summary>
        /// routeReady defaults to true here too, so such drops are never held at the route gate and
        /// rank with proven routes.
        /// </summary>
        public SmeltDropFact(int index, int units, float distance, double spawnSeconds,
            bool pickable, bool fits, bool routeReady = true)
        {
            Index = index;
            Units = units;
            Distance = distance;
            SpawnSeconds = spawnSeconds;
            Pickable = pickable;
            Fits = fits;
            RouteReady = routeReady;
        }
    }

    /// <summary>
    /// One instruction for the Unity side. DropIndex is -1 unless Target is Drop, and only Load
    /// steps carry a Plan.
    /// </summary>
    public readonly struct SmeltStep
    {
        public SmeltStepKind Kind { get; }
        public SmeltReason Reason { get; }
        public SmeltTarget Target { get; }
        public int DropIndex { get; }
        public SmeltLoadPlan Plan { get; }

        public SmeltStep(SmeltStepKind kind, SmeltReason reason, SmeltTarget target = SmeltTarget.None,
            int dropIndex = -1, SmeltLoadPlan plan = null)
        {
            Kind = kind;
            Reason = reason;
            Target = target;
            DropIndex = dropIndex;
            Plan = plan;
        }
    }

    /// <summary>
    /// The smelt order as a single per-frame state machine, without the engine or Unity. It is
    /// driven by the facts read by the Unity side and never moves or smelts anything itself: it
    /// says what should happen and a step tells the Unity side what to do.
    /// </summary>
    public sealed class SmeltJob
    {
        /// <summary>
        /// Tick timers in seconds, summed from dt: active 2100 s overall, hold 0.8 s, ownerWait 4
        /// s, dropWait 12 s, blockedFor 3 s, warmClock 8 s, routeWait 8 s, stall 8 s. They live
        /// only in this object, not in Record.
        /// </summary>
        private float active;
        private float hold;
        private float stall;
        private float ownerWait;
        private float dropWait;
        private float blockedFor;
        private float warmClock;
        private float routeWait;
        private int approachRetries;
        private bool emptied;
        private bool routeUnconfirmed;

        public SmeltJob(SmeltRecord record)
        {
            Record = record ?? throw new System.ArgumentNullException(nameof(record));
        }

        /// <summary>The durable record of the trip.</summary>
        public SmeltRecord Record { get; }

        /// <summary>Does running further need to be saved.</summary>
        public bool Dirty { get; set; }

        /// <summary>True while the trip still wishes to run.</summary>
        public bool Running => Record.Running;

        /// <summary>One tick.</summary>
        public SmeltStep Step(ISmeltWorld world, float dt)
        {
            var r = Record;
            // A finished record changes nothing. Done reports Finished, Idle reports Idle, and
            // every other phase reports Refused with the stored reason.
            if (!r.Running)
            {
                return new SmeltStep(r.Phase == SmeltPhase.Done ? SmeltStepKind.Finished
                    : r.Phase == SmeltPhase.Idle ? SmeltStepKind.Idle : SmeltStepKind.Refused, r.Reason);
            }

            // A bad or oversized frame (NaN, negative, over 1 s) advances no timer, so a long
            // hitch neither eats the budget nor trips a stall. NaN needs its own test because
            // comparisons with it are false.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f || dt > 1f)
            {
                return Wait(SmeltReason.Ok);
            }

            // Checked before active grows, so time spent fighting does not count against the 2100
            // s budget.
            if (world.CombatActive)
            {
                return Wait(SmeltReason.CombatPriority);
            }

            active += dt;
            if (active > 2100f)
            {
                return Stop(SmeltReason.TimeBudget);
            }

            if (!world.CommanderAvailable)
            {
                return Stop(SmeltReason.CommanderAway);
            }

            if (world.InventoryBusy)
            {
                return Wait(SmeltReason.InventoryBusy);
            }

            // Waits while a journal entry is pending. Stop also suspends on a pending entry
            // instead of failing.
            if (r.Pending != null)
            {
                return Wait(SmeltReason.JournalHeld);
            }

            // Goes through Stop, so with ore expected in the furnace the trip suspends instead of
            // failing.
            SmelterFacts f;
            if (!world.TryGetSmelter(r.SmelterKey, out f) || !f.Found)
            {
                return Stop(r.Expected > 0 ? SmeltReason.SmelterLost : SmeltReason.NoSmelter);
            }

            // Fail, not Stop: an unsupported smelter ends the trip even with ore inside.
            if (!f.Spec.Supported)
            {
                return Fail(SmeltReason.SmelterUnsupported);
            }

            if (!f.Allowed)
            {
                return Stop(SmeltReason.SmelterForbidden);
            }

            // While waiting or collecting, the route is kept warm every 8 seconds.
            if ((r.Phase == SmeltPhase.Waiting || r.Phase == SmeltPhase.Collecting)
                && (warmClock += dt) >= 8f)
            {
                // The && short-circuits, so warmClock only advances in Waiting and Collecting.
                // LoadCommitted zeroes it, so the first warm comes 8 s after a load.
                warmClock = 0f;
                world.KeepRouteWarm();
            }

            // Any other running phase is treated as Collecting.
            switch (r.Phase)
            {
                case SmeltPhase.Going:
                    return StepGoing(world, f, dt);
                case SmeltPhase.Waiting:
                    return StepWaiting(world, f, dt);
                default:
                    return StepCollecting(world, f, dt);
            }
        }

        /// <summary>The Unity side reports that a batch was taken from the inventory.</summary>
        public void LoadCommitted()
        {
            // Only per-load timers and counters are reset here. Loaded, Expected and
            // LastLoadSeconds are left as they are in Record.
            var r = Record;
            r.Attempts = 0;
            r.Phase = SmeltPhase.Waiting;
            r.Reason = SmeltReason.Ok;
            emptied = false;
            dropWait = 0f;
            hold = 0f;
            blockedFor = 0f;
            warmClock = 0f;
            Arrived();
            Dirty = true;
        }

        /// <summary>The Unity side reports that a planned load was refused.</summary>
        public void LoadRefused(SmeltReason reason)
        {
            var r = Record;
            // Counted before the JournalHeld check, so that refusal is counted too.
            r.Attempts++;
            Dirty = true;
            if (reason == SmeltReason.JournalHeld)
            {
                Stop(reason);
                return;
            }

            // A second refusal fails the trip. A first refusal with a real reason fails at once
            // only if nothing has been loaded yet, otherwise Going tries again. An Ok reason is
            // reported as LoadFailed.
            if (r.Attempts >= 2 || (r.Loaded == 0 && reason != SmeltReason.Ok))
            {
                Fail(reason == SmeltReason.Ok ? SmeltReason.LoadFailed : reason);
            }
        }

        /// <summary>The furnace has been emptied of its output.</summary>
        public void Emptied()
        {
            // Collecting skips emptying after this, and the 12 s drop wait restarts from the
            // emptying.
            emptied = true;
            dropWait = 0f;
        }

        /// <summary>The Unity side reports whether a floor pickup was confirmed.</summary>
        public void Collected(bool ok, int units)
        {
            var r = Record;
            // The long sum avoids int overflow. The total received, lost and new must not exceed
            // Loaded. For example, Loaded 10, Received 6, units 5 makes 11, which is rejected and
            // counted as a failed attempt.
            if (ok && units > 0 && (long)r.Received + r.Lost + units <= r.Loaded)
            {
                r.Received += units;
                // Pickups grows on success and failure alike, feeding the 80-pickup cap. Only a
                // failure raises Attempts.
                r.Pickups++;
                r.Attempts = 0;
                dropWait = 0f;
                Dirty = true;
            }
            else
            {
                r.Attempts++;
                r.Pickups++;
                Dirty = true;
            }
        }

        // A laden furnace waits for its smelt instead of spinning in place.

        private SmeltStep ToWaiting(ISmeltWorld world, SmeltReason note)
        {
            var r = Record;
            r.Phase = SmeltPhase.Waiting;
            // An Ok note keeps the reason already stored.
            if (note != SmeltReason.Ok)
            {
                r.Reason = note;
            }

            // Only the first entry into Waiting sets the clock. 0.001 keeps a world clock of 0
            // from reading as "unset". For example, NowSeconds 0 stores 0.001.
            if (r.LastLoadSeconds <= 0)
            {
                r.LastLoadSeconds = System.Math.Max(world.NowSeconds, 0.001);
            }

            Dirty = true;
            return Wait(SmeltReason.Ok);
        }

        private SmeltStep ToCollecting(ISmeltWorld world, SmeltReason note)
        {
            var r = Record;
            r.Phase = SmeltPhase.Collecting;
            if (note != SmeltReason.Ok)
            {
                r.Reason = note;
            }

            // Cleared so the furnace is emptied again in this Collecting.
            emptied = false;
            dropWait = 0f;
            Dirty = true;
            return Wait(SmeltReason.Ok);
        }

        // ---- The phases ----

        /// <summary>Walking to the furnace and loading what is left to smelt.</summary>
        private SmeltStep StepGoing(ISmeltWorld world, SmelterFacts f, float dt)
        {
            var r = Record;
            var remaining = r.Requested - r.Loaded;
            if (remaining <= 0)
            {
                return ToWaiting(world, SmeltReason.Ok);
            }

            // Without fuel, both fuel counts are 0 and the world is not asked.
            var fuelItem = f.Spec.UsesFuel ? f.Spec.FuelItem : "";
            // 4 - r.Trips passes the trips left out of four, matching the r.Trips < 4 test in
            // FinishTrip.
            var plan = SmeltRules.PlanLoad(f.Spec, f.Obs, r.Ore, remaining,
                world.Held(r.Ore), world.Protected(r.Ore),
                fuelItem.Length > 0 ? world.Held(fuelItem) : 0,
                fuelItem.Length > 0 ? world.Protected(fuelItem) : 0,
                4 - r.Trips, 420f);
            if (!plan.Ok)
            {
                // Ore already in the furnace: go wait for it and keep the refusal as the note.
                // Otherwise a trip with earlier loads finishes as Partial, and one with none
                // fails.
                if (r.Expected > 0)
                {
                    return ToWaiting(world, plan.Refusal);
                }

                if (r.Loaded > 0)
                {
                    return Finish(plan.Refusal == SmeltReason.Ok ? SmeltReason.Partial : plan.Refusal);
                }

                return Fail(plan.Refusal == SmeltReason.Ok ? SmeltReason.NothingRequested : plan.Refusal);
            }

            if (f.Spec.RequiresRoof && !f.RoofOk)
            {
                return Fail(SmeltReason.SmelterRoof);
            }

            // A blockage must last 3 s without a break to fail. Any shorter one only waits.
            if (BlockedLongEnough(f, dt))
            {
                return Fail(SmeltReason.SmelterBlocked);
            }

            if (f.Blocked)
            {
                return Wait(SmeltReason.Ok);
            }

            // Key 0 tracks the approach to load. The route gate runs before stall tracking so that
            // waiting on an unproven route is not counted as a stall.
            if (!f.InReach)
            {
                var gate = RouteGate(f.RouteReady, dt);
                if (gate.HasValue)
                {
                    return gate.Value;
                }

                var approach = Approach(f.Distance, 0, dt);
                if (approach.HasValue)
                {
                    return approach.Value;
                }

                return Move(SmeltTarget.Smelter, -1);
            }

            Arrived();
            if (!f.Owned)
            {
                // ownerWait resets only when ownership is seen, so the 4 s limit is cumulative
                // until then.
                if ((ownerWait += dt) > 4f)
                {
                    return Fail(SmeltReason.SmelterNotOwned);
                }

                return Wait(SmeltReason.SmelterNotOwned);
            }

            ownerWait = 0f;
            // The load is sent only after 0.8 s in reach. hold restarts after each Load.
            hold += dt;
            if (hold < 0.8f)
            {
                return Wait(SmeltReason.Ok);
            }

            hold = 0f;
            return new SmeltStep(SmeltStepKind.Load, SmeltReason.Ok, SmeltTarget.Smelter, -1, plan);
        }

        /// <summary>Staying near the loaded furnace until it is done or a budget runs out.</summary>
        private SmeltStep StepWaiting(ISmeltWorld world, SmelterFacts f, float dt)
        {
            var r = Record;
            // An empty queue or nothing expected goes straight to collecting.
            if (f.Obs.Queued == 0 || r.Expected == 0)
            {
                return ToCollecting(world, SmeltReason.Ok);
            }

            // 445 s from LastLoadSeconds. Resume restarts the clock, so a resumed wait gets the
            // full budget again.
            if (world.NowSeconds - r.LastLoadSeconds > 445d)
            {
                return ToCollecting(world, SmeltReason.WaitBudget);
            }

            if (f.Spec.UsesFuel && f.Obs.Fuel <= 0f)
            {
                return ToCollecting(world, SmeltReason.NoFuel);
            }

            if (BlockedLongEnough(f, dt))
            {
                return ToCollecting(world, SmeltReason.SmelterBlocked);
            }

            if (f.Spec.RequiresRoof && !f.RoofOk)
            {
                return ToCollecting(world, SmeltReason.SmelterRoof);
            }

            // Waiting keeps the companion within 6 m, looser than the 2.5 m reach needed to load.
            // Key 1 tracks this approach.
            if (f.Distance > 6f)
            {
                var gate = RouteGate(f.RouteReady, dt);
                if (gate.HasValue)
                {
                    return gate.Value;
                }

                var approach = Approach(f.Distance, 1, dt);
                if (approach.HasValue)
                {
                    return approach.Value;
                }

                return Move(SmeltTarget.Smelter, -1);
            }

            Arrived();
            return Wait(SmeltReason.Ok);
        }

        /// <summary>Emptying the furnace and picking the output up from the floor.</summary>
        private SmeltStep StepCollecting(ISmeltWorld world, SmelterFacts f, float dt)
        {
            var r = Record;
            // Emptying comes before any pickup. Key 2 tracks the walk to empty.
            if (!emptied && f.Obs.Processed > 0)
            {
                if (!f.InReach)
                {
                    var gate = RouteGate(f.RouteReady, dt);
                    if (gate.HasValue)
                    {
                        return gate.Value;
                    }

                    var approach = Approach(f.Distance, 2, dt);
                    if (approach.HasValue)
                    {
                        return approach.Value;
                    }

                    return Move(SmeltTarget.Smelter, -1);
                }

                Arrived();
                if (!f.Owned)
                {
                    if ((ownerWait += dt) > 4f)
                    {
                        return Fail(SmeltReason.SmelterNotOwned);
                    }

                    return Wait(SmeltReason.SmelterNotOwned);
                }

                ownerWait = 0f;
                return new SmeltStep(SmeltStepKind.Empty, SmeltReason.Ok, SmeltTarget.Smelter);
            }

            var expected = r.Expected;
            if (expected <= 0)
            {
                return FinishTrip(world, f);
            }

            var bestSlot = -1;
            var best = default(SmeltDropFact);
            var anyFits = false;
            var anyMatch = false;
            // At most 64 drops are scanned per tick.
            var count = System.Math.Min(world.DropCount(r.Output), 64);
            for (var i = 0; i < count; i++)
            {
                var drop = world.Drop(i);
                if (!drop.Pickable
                    || !SmeltRules.DropMatches(drop.Units, expected, drop.SpawnSeconds, r.FirstLoadSeconds))
                {
                    continue;
                }

                // anyMatch is set before the fit test, so when matching output exists but none
                // fits, the trip stops with NoRoom instead of failing with OutputMissing.
                anyMatch = true;
                if (!drop.Fits)
                {
                    continue;
                }

                anyFits = true;
                if (bestSlot >= 0)
                {
                    // A proven route beats distance. For example, a proven drop at 10 m beats an
                    // unproven one at 1 m. Next comes the nearer drop, then the lower Index.
                    var better = drop.RouteReady != best.RouteReady
                        ? drop.RouteReady
                        : drop.Distance < best.Distance
                          || (drop.Distance == best.Distance && drop.Index < best.Index);
                    if (!better)
                    {
                        continue;
                    }
                }

                bestSlot = i;
                best = drop;
            }

            if (anyMatch && !anyFits)
            {
                return Stop(SmeltReason.NoRoom);
            }

            if (bestSlot < 0)
            {
                // Ore still queued: suspend, keeping the reason carried from Waiting if it was
                // NoFuel, SmelterBlocked or SmelterRoof, else WaitBudget.
                if (f.Obs.Queued > 0)
                {
                    return Stop(r.Reason == SmeltReason.NoFuel
                                || r.Reason == SmeltReason.SmelterBlocked
                                || r.Reason == SmeltReason.SmelterRoof
                        ? r.Reason
                        : SmeltReason.WaitBudget);
                }

                // Output gets 12 s to appear. After that, the whole expected amount is booked as
                // lost.
                if ((dropWait += dt) < 12f)
                {
                    return Wait(SmeltReason.Ok);
                }

                r.Lost += expected;
                Dirty = true;
                return Fail(SmeltReason.OutputMissing);
            }

            dropWait = 0f;
            // Pickup needs 1.8 m. Key 3 tracks this approach, and the steps carry the drop's
            // Index, not the loop position.
            if (best.Distance > 1.8f)
            {
                var gate = RouteGate(best.RouteReady, dt);
                if (gate.HasValue)
                {
                    return gate.Value;
                }

                var approach = Approach(best.Distance, 3, dt);
                if (approach.HasValue)
                {
                    return approach.Value;
                }

                return Move(SmeltTarget.Drop, best.Index);
            }

            Arrived();
            // Three failed pickups in a row, or 80 pickups in total, end the trip.
            if (r.Attempts >= 3 || r.Pickups >= 80)
            {
                return Fail(SmeltReason.PickupFailed);
            }

            return new SmeltStep(SmeltStepKind.Collect, SmeltReason.Ok, SmeltTarget.Drop, best.Index);
        }

        /// <summary>The end of one trip: the rest goes on another trip while the ore and the
        /// trip budget allow; otherwise the order finishes.</summary>
        private SmeltStep FinishTrip(ISmeltWorld world, SmelterFacts f)
        {
            var r = Record;
            var remaining = r.Requested - r.Loaded;
            var keepTripping = r.Reason == SmeltReason.WaitBudget
                || r.Reason == SmeltReason.NoFuel
                || r.Reason == SmeltReason.SmelterBlocked
                || r.Reason == SmeltReason.SmelterRoof;
            // Expected is at most 0 and nothing is pending here, so Stop finishes if output was
            // received and fails otherwise.
            if (f.Obs.Queued > 0 && keepTripping)
            {
                return Stop(r.Reason);
            }

            // Another trip needs ore still to load, fewer than four trips, and held ore beyond the
            // protected amount.
            if (remaining > 0 && r.Trips < 4
                && world.Held(r.Ore) - world.Protected(r.Ore) > 0)
            {
                r.Phase = SmeltPhase.Going;
                r.Reason = SmeltReason.Ok;
                r.Attempts = 0;
                emptied = false;
                dropWait = 0f;
                hold = 0f;
                blockedFor = 0f;
                Arrived();
                Dirty = true;
                return Wait(SmeltReason.Ok);
            }

            return Finish(remaining > 0 ? SmeltReason.Partial : SmeltReason.Finished);
        }

        private SmeltStep Finish(SmeltReason reason)
        {
            var r = Record;
            r.Phase = SmeltPhase.Done;
            r.Reason = reason;
            Dirty = true;
            return new SmeltStep(SmeltStepKind.Finished, reason);
        }

        private SmeltStep Fail(SmeltReason reason)
        {
            var r = Record;
            r.Phase = SmeltPhase.Failed;
            r.Reason = reason;
            Dirty = true;
            return new SmeltStep(SmeltStepKind.Refused, reason);
        }

        private SmeltStep Stop(SmeltReason reason, bool allowSuspend = true)
        {
            var r = Record;
            // Ore in the furnace or a pending entry suspends instead of ending. allowSuspend false
            // skips this.
            if (allowSuspend && (r.Expected > 0 || r.Pending != null))
            {
                r.Phase = SmeltPhase.Suspended;
                r.Reason = reason;
                Dirty = true;
                return new SmeltStep(SmeltStepKind.Refused, reason);
            }

            // Finishing needs Expected exactly 0, not below.
            if (r.Received > 0 && r.Expected == 0)
            {
                return Finish(reason == SmeltReason.Ok ? SmeltReason.Partial : reason);
            }

            return Fail(reason);
        }

        /// <summary>
        /// Stops the running trip: suspended while ore is in flight, done if some output came
        /// back, otherwise cancelled.
        /// </summary>
        public void Interrupt(SmeltReason reason)
        {
            var r = Record;
            if (!r.Running)
            {
                return;
            }

            // Same order as Stop, but nothing received ends as Cancelled rather than Failed, and
            // Done is always Partial.
            if (r.Expected > 0 || r.Pending != null)
            {
                r.Phase = SmeltPhase.Suspended;
                r.Reason = reason;
            }
            else if (r.Received > 0)
            {
                r.Phase = SmeltPhase.Done;
                r.Reason = SmeltReason.Partial;
            }
            else
            {
                r.Phase = SmeltPhase.Cancelled;
                r.Reason = reason;
            }
            Dirty = true;
        }

        /// <summary>Cancels the trip unless it is already over.</summary>
        public void Cancel()
        {
            var r = Record;
            if (r.Terminal)
            {
                return;
            }

            r.Phase = SmeltPhase.Cancelled;
            r.Reason = SmeltReason.Cancelled;
            Dirty = true;
        }

        /// <summary>
        /// Resumes a suspended trip with nothing pending; returns whether it did.
        /// </summary>
        public bool Resume(double nowSeconds)
        {
            var r = Record;
            // Only a suspended trip with no pending entry resumes. Expected ore sends it to
            // Waiting, otherwise to Going.
            if (r.Phase != SmeltPhase.Suspended || r.Pending != null)
            {
                return false;
            }

            r.Phase = r.Expected > 0 ? SmeltPhase.Waiting : SmeltPhase.Going;
            r.Reason = SmeltReason.Ok;
            r.Attempts = 0;
            if (r.Expected > 0)
            {
                // The wait budget starts again from now.
                r.LastLoadSeconds = System.Math.Max(nowSeconds, 0.001);
            }

            // Every tick timer restarts, including active, so the 2100 s budget begins again. A
            // stallKey of int.MinValue forces the next Approach to reset.
            active = hold = stall = ownerWait = dropWait = blockedFor = warmClock = 0f;
            bestDistance = float.PositiveInfinity;
            stallKey = int.MinValue;
            emptied = false;
            Arrived();
            Dirty = true;
            return true;
        }

        private bool BlockedLongEnough(SmelterFacts f, float dt)
        {
            if (!f.Blocked)
            {
                blockedFor = 0f;
                return false;
            }

            blockedFor += dt;
            return blockedFor >= 3f;
        }

        private SmeltStep Wait(SmeltReason reason)
        {
            return new SmeltStep(SmeltStepKind.Wait, reason);
        }

        private SmeltStep Move(SmeltTarget target, int drop)
        {
            return new SmeltStep(SmeltStepKind.Move, SmeltReason.Ok, target, drop);
        }

        // Approach tracking: progress resets the stall clock, a long stall is a refusal,
        // not an endless walk.
        private float bestDistance = float.PositiveInfinity;
        private int stallKey = int.MinValue;

        private void Arrived()
        {
            stall = 0f;
            bestDistance = float.PositiveInfinity;
            routeWait = 0f;
            routeUnconfirmed = false;
            approachRetries = 0;
        }

        /// <summary>
        /// Whether the route to a target has been proven reachable by the engine. A proven
        /// route passes at once; an unproven one first waits up to 8 seconds, after which the
        /// walk goes on with the route marked as unconfirmed.
        /// </summary>
        private SmeltStep? RouteGate(bool routeReady, float dt)
        {
            if (routeReady)
            {
                routeWait = 0f;
                routeUnconfirmed = false;
                return null;
            }

            // While the route is unproven, stall tracking is cleared so the wait is not counted as
            // a stall. After 8 s routeWait stays past the limit, and the walk goes on unconfirmed
            // until the route is proven or routeWait is reset.
            if ((routeWait += dt) < 8f)
            {
                stall = 0f;
                bestDistance = float.PositiveInfinity;
                return Wait(SmeltReason.Ok);
            }

            routeUnconfirmed = true;
            return null;
        }

        private SmeltStep? Approach(float distance, int key, float dt)
        {
            // The key names the target: 0 load, 1 wait, 2 empty, 3 drop. A new key restarts the
            // tracking.
            if (key != stallKey)
            {
                stallKey = key;
                bestDistance = float.PositiveInfinity;
                stall = 0f;
            }

            // Progress means at least 0.4 m closer than the best so far. From a best of 10 m, 9.7
            // m is a stall and 9.6 m is progress. A NaN distance never counts as progress.
            if (distance <= bestDistance - 0.4f)
            {
                bestDistance = distance;
                stall = 0f;
            }
            else if ((stall += dt) >= 8f)
            {
                // After a long stall, retry up to twice before refusing.
                if (approachRetries < 2)
                {
                    // approachRetries is reset only by Arrived, so retries spent on one target
                    // carry over to the next. Three 8 s stalls in all end the trip.
                    approachRetries++;
                    stall = 0f;
                    bestDistance = float.PositiveInfinity;
                    routeWait = 0f;
                    return Wait(SmeltReason.Ok);
                }

                // Unreachable is reported when the walk went on past an unproven route, otherwise
                // ApproachStalled.
                return Stop(routeUnconfirmed ? SmeltReason.Unreachable : SmeltReason.ApproachStalled);
            }

            return null;
        }
    }
}
