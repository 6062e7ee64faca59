using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>
    /// One exploration mission from its start to its return home.
    ///
    /// A POLICY OVER ExplorationIslandPlanner, not a second explorer: every
    /// choice of cell belongs to the planner, which also owns the memory and the
    /// revision guards. What is here is what commands are made of: the outward
    /// radius, the same-biome rule, the owner leash, probing the ground around the
    /// companion, relocating past a bad step, the trip gate, pausing and
    /// auto-resuming. Battle or hunger are a pause and resume; a new command, a
    /// cancel or a refused trip is the end.
    ///
    /// Emits walk, hold and done steps and never a raw movement. The same inputs
    /// produce the same sequence.
    /// </summary>
    public static class ExplorationMissionMachine
    {
        /// <summary>Probing is asking the game for the ground, and the ground only
        /// changes a few times a second: a wider sweep or a faster one buys nothing.</summary>
        public const int ProbeRadiusCells = 2;
        public const long ProbeTicks = 25000000L;     //   2.5 s

        /// <summary>A bound on the probe memory; past it the memory is cleared.</summary>
        public const int MaximumProbed = 400;

        /// <summary>More refused walks in a row than this is an island it will not leave, not a bad cell.</summary>
        public const int MaximumBlockedInRow = 12;

        /// <summary>How long the island may fail to revalidate before the mission
        /// turns home.</summary>
        public const double MaxHoldSeconds = 10.0;

        /// <summary>Grace under water before it is an answer (wading onto a low shelf is
        /// fine, a swim is a stop and a return).</summary>
        public const double MaxWetSeconds = 3.0;

        /// <summary>
        /// Advances the mission by one host frame and always returns exactly one step. m, world and
        /// gate must not be null.
        /// </summary>
        public static ExplorationStep Step(ExplorationMission m, in ExplorationFrame f,
            IExplorationObservationAdapter world, ICampaignTripGate gate, ObservedPlaceBook book)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (gate == null) throw new ArgumentNullException(nameof(gate));

            ExplorationIslandState isl = m.Island;
            // A finished mission keeps answering Done, with changed false.
            if (m.Stage == ExplorationMissionStage.Done) return Done(m, false);

            // --- a frame that cannot be trusted is a hold, never a guess ---------
            if (!ExplorationIslandRules.Position(f.X, f.Y, f.Z) || !ExplorationIslandRules.Tick(f.NowTicks))
                return Hold(m, ExplorationStatusCode.Waiting, false);

            // --- the newest command always wins, wherever the mission stood ------
            if (f.NewCommand) return Finish(m, ExplorationMissionEnd.NewCommand, gate, true);

            // A frame older than the island's own clock is stale: hold.
            if (f.NowTicks < isl.ClockTicks) return Hold(m, ExplorationStatusCode.Waiting, false);

            switch (m.Stage)
            {
                case ExplorationMissionStage.Returning:
                    return Returning(m, in f, gate);
                case ExplorationMissionStage.Paused:
                    return Paused(m, in f, world, gate, book);
                default:
                    return Outbound(m, in f, world, gate, book);
            }
        }

        // ------------------------------------------------------------------ outbound

        private static ExplorationStep Outbound(ExplorationMission m, in ExplorationFrame f,
            IExplorationObservationAdapter world, ICampaignTripGate gate, ObservedPlaceBook book)
        {
            ExplorationIslandState isl = m.Island;

            // A pending cancel and a stop request both mean: go back now.
            if (m.CancelPending)
            {
                m.CancelPending = false;
                return BeginReturn(m, ExplorationMissionEnd.Cancelled, false, gate, in f);
            }
            if (f.StopRequested)
            {
                // A stop request returns resumable, but ManualHold keeps auto-resume off, so only
                // ResumeByCommand can restart it. A pending cancel instead returns non-resumable
                // and stops the island.
                m.ManualHold = true;
                return BeginReturn(m, ExplorationMissionEnd.Cancelled, true, gate, in f);
            }

            // --- physical trust first: nothing else may act on stale ground ------
            if (f.Swimming || f.OnShip || f.Interior)
                return BeginReturn(m, ExplorationMissionEnd.Blocked, true,
                    gate, in f, "swimming=" + f.Swimming + ", on a ship=" + f.OnShip +
                    ", inside=" + f.Interior);
            if (!f.Dry)
            {
                // The wet time only grows on frames that are not dry and resets on the first dry
                // one. At 0.5 s frames the seventh wet frame in a row (3.5 s) turns home.
                // Swimming, a ship or an interior turn home at once.
                m.WetSeconds += f.Dt;
                if (m.WetSeconds > MaxWetSeconds)
                    return BeginReturn(m, ExplorationMissionEnd.Blocked, true,
                        gate, in f, "no dry ground under the companion for " + Num(m.WetSeconds) + " s");
                return Hold(m, ExplorationStatusCode.Waiting, false);
            }
            m.WetSeconds = 0.0;

            // --- surviving takes precedence over the map -------------------------
            if (f.LowVitals) return BeginReturn(m, ExplorationMissionEnd.Vitals, true, gate, in f);
            // Distance is horizontal from the base; height is ignored.
            if (Flat(f.X, f.Z, isl.BaseX, isl.BaseZ) > isl.Options.MaxRadius)
                return BeginReturn(m, ExplorationMissionEnd.Blocked, true, gate, in f,
                    "outside the radius: " + Num(Flat(f.X, f.Z, isl.BaseX, isl.BaseZ)) + " m from the " +
                    "base, limit " + Num(isl.Options.MaxRadius) + " m");
            // The leash applies only while the owner is present and the limit is positive; zero or
            // a negative limit disables it.
            if (f.OwnerPresent && f.OwnerDistanceLimit > 0.0 &&
                Flat(f.X, f.Z, f.OwnerX, f.OwnerZ) > f.OwnerDistanceLimit)
                return BeginReturn(m, ExplorationMissionEnd.TripEnded, true, gate, in f);

            // --- remember, then revise -------------------------------------------
            Probe(m, in f, world);
            // Probe first so that revalidation and the planner see the ground admitted on this
            // frame.
            ExplorationObservation obs = Observation(m, in f);
            if (isl.NeedsRevalidation || isl.Phase == ExplorationIslandPhase.Paused)
            {
                // A Stopped island is never resumed here. After more than MaxHoldSeconds of failed
                // revalidation (10 s) the mission turns home on Timeout, which can auto-resume.
                if (isl.Phase == ExplorationIslandPhase.Stopped || !isl.Resume(obs, book))
                {
                    // WaitSeconds is one counter shared by the revalidation wait, the planner
                    // wait, and the gate keep-alive wait. It is reset when a revalidation
                    // succeeds, a walk passes the gate, a relocation starts or the mission turns
                    // home.
                    m.WaitSeconds += f.Dt;
                    if (m.WaitSeconds > MaxHoldSeconds)
                        return BeginReturn(m, ExplorationMissionEnd.Timeout, true, gate, in f);
                    return Hold(m, ExplorationStatusCode.Waiting, false);
                }
                m.WaitSeconds = 0.0;
            }
            // While relocating, the planner is not consulted at all.
            if (m.Relocating) return Relocate(m, in f, world, gate);

            ExplorationIslandDecision d = ExplorationIslandPlanner.Observe(isl, obs, book);
            switch (d.Kind)
            {
                case ExplorationIslandDecisionKind.Finished:
                    return Finish(m, ExplorationMissionEnd.NewCommand, gate, true);
                case ExplorationIslandDecisionKind.ReturnAdvice:
                    return PlannerPaused(m, in f, obs, gate, book);
                case ExplorationIslandDecisionKind.WalkAdvice:
                    return Walk(m, in f, world, gate, d);
                default:
                    // Wait: the planner has nothing to offer this instant and the
                    // island did not pause by itself. Holding is the safe answer.
                    m.WaitSeconds += f.Dt;
                    // After 30 s without a step the mission turns home as Blocked, which still
                    // allows auto-resume.
                    if (m.WaitSeconds > 30.0)
                        return BeginReturn(m, ExplorationMissionEnd.Blocked, true,
                            gate, in f, "the planner gave no step for " + Num(m.WaitSeconds) + " s");
                    return Hold(m, ExplorationStatusCode.Waiting, false);
            }
        }

        /// <summary>One committed walk. It passes the trip gate first, then the world
        /// must prove the corridor; a refused cell is remembered as unreachable.</summary>
        private static ExplorationStep Walk(ExplorationMission m, in ExplorationFrame f,
            IExplorationObservationAdapter world, ICampaignTripGate gate, ExplorationIslandDecision d)
        {
            ExplorationIslandState isl = m.Island;

            bool leave;
            ExplorationStep? answered = Gate(m, in f, gate, new CampaignPoint((float)d.X, (float)d.Y, (float)d.Z), out leave);
            if (answered.HasValue) return answered.Value;
            if (!leave) return Hold(m, ExplorationStatusCode.Waiting, false);

            m.WaitSeconds = 0.0;
            // Once the gate lets a walk leave, the auto-resume budget starts afresh, even if the
            // corridor is then refused.
            m.AutoResumeTries = 0;
            if (!world.TryProveCorridor(isl.WorldUid, f.X, f.Y, f.Z, d))
            {
                m.MarkUnreachable(d.Cell, ExplorationCell.At(f.X, f.Z, isl.Options.CellMeters));
                // The mission turns home on the 13th refusal in a row, or once 64 cells are
                // blocked in total.
                if (m.BlockedInRow > MaximumBlockedInRow || m.Blocked.Count >= 64)
                    return BeginReturn(m, ExplorationMissionEnd.Blocked,
                        true, gate, in f,
                        m.BlockedInRow + " refused walks in a row, " + m.Blocked.Count + " blocked cells");
                return new ExplorationStep(ExplorationStepKind.Hold, f.X, f.Y, f.Z, 0.0f,
                    ExplorationStatusCode.Waiting,
                    "walk to cell " + d.Cell.X + "/" + d.Cell.Z + " refused (" +
                    (m.Island.IsSkippedCell(d.Cell) ? "skipped (the companion stood in it)" : "blocked") + "), " +
                    m.BlockedInRow + " in a row", true, false, false);
            }

            // Any proven walk ends the refusal streak; the total of blocked cells is kept.
            m.BlockedInRow = 0;
            return new ExplorationStep(ExplorationStepKind.Walk, d.X, d.Y, d.Z, 1.5f,
                ExplorationStatusCode.Exploring, "", false,
                isl.VisitedCount != m.LastVisited && Remember(m), false);
        }

        private static bool Remember(ExplorationMission m)
        {
            m.LastVisited = m.Island.VisitedCount;
            return true;
        }

        /// <summary>The planner paused the island. Its reason decides what happens:
        /// with no loaded frontier a relocation is tried first, otherwise the mission
        /// ends; every other reason turns the mission home, resumable only while the
        /// island stays paused.</summary>
        private static ExplorationStep PlannerPaused(ExplorationMission m, in ExplorationFrame f,
            ExplorationObservation obs, ICampaignTripGate gate, ObservedPlaceBook book)
        {
            ExplorationIslandState isl = m.Island;
            ExplorationIslandReason why = isl.Reason;

            if (why == ExplorationIslandReason.NoLoadedFrontier)
            {
                // Relocate never touches the adapter, so passing null for it is harmless.
                if (TryRelocate(m, in f, obs, book))
                    return Relocate(m, in f, null, gate);
                // The island is stopped here so that BeginReturn, called non-resumable, no longer
                // finds it Active or Paused and does not stop it a second time.
                if (isl.Phase == ExplorationIslandPhase.Paused)
                { isl.Phase = ExplorationIslandPhase.Stopped;
                  isl.Reason = ExplorationIslandReason.Cancelled; isl.Revision = ExplorationIslandRules.Add(isl.Revision); }
                // An island left with no frontier ends as Completed if any cell was visited, and
                // as Blocked if none was.
                return BeginReturn(m, isl.VisitedCount == 0 ? ExplorationMissionEnd.Blocked
                                                            : ExplorationMissionEnd.Completed,
                    false, gate, in f, NoFrontierNote(m, in f, book));
            }

            ExplorationMissionEnd end;
            // The return can resume only while the island paused itself. If the planner stopped
            // it, the mission ends once home.
            bool resumable = (isl.Phase == ExplorationIslandPhase.Paused);
            switch (why)
            {
                case ExplorationIslandReason.Threat: end = ExplorationMissionEnd.Threat; break;
                case ExplorationIslandReason.Hunger: end = ExplorationMissionEnd.Hunger; break;
                case ExplorationIslandReason.Weight: end = ExplorationMissionEnd.Weight; break;
                case ExplorationIslandReason.Night: end = ExplorationMissionEnd.Night; break;
                case ExplorationIslandReason.TimeBudget: end = ExplorationMissionEnd.TimeBudget; break;
                case ExplorationIslandReason.DistanceBudget: end = ExplorationMissionEnd.DistanceBudget; break;
                case ExplorationIslandReason.MemoryLimit: end = ExplorationMissionEnd.MemoryLimit; break;
                default: end = ExplorationMissionEnd.Blocked; break;
            }
            return BeginReturn(m, end, resumable, gate, in f);
        }

        /// <summary>Asks the trip gate, at most once a second, whether the companion may
        /// leave toward a point. A refusal before any progress ends the mission, a later
        /// one turns it home; a gate that needs a keep-alive holds until it is ready.</summary>
        private static ExplorationStep? Gate(ExplorationMission m, in ExplorationFrame f,
            ICampaignTripGate gate, CampaignPoint point, out bool leave)
        {
            leave = false;
            // long.MinValue means the gate was never asked. It is tested first so the subtraction
            // never runs on it and cannot overflow. 10,000,000 ticks is the one-second window;
            // between asks the cached answer is reused.
            if (m.LastGateTicks == long.MinValue || f.NowTicks - m.LastGateTicks >= 10000000L)
            {
                m.LastGateTicks = f.NowTicks;
                CampaignTripAnswer answer = gate.Begin(m.TaskId, point);
                m.GateAllowed = answer.Allowed;
                m.GateNeeds = answer.NeedsKeepAlive;
                // An empty Text falls back to the answer's Reason.
                m.GateText = answer.Text.Length > 0 ? answer.Text : answer.Reason;
            }
            if (!m.GateAllowed)
            {
                // The stored refusal text is capped at 600 characters.
                m.RefusalText = ExplorationMissionCodec.Cut(m.GateText, 600);
                // A refusal before any visit and under 1 m of travel ends the mission outright and
                // leaves the island as it is. Any later refusal turns home as TripEnded, which can
                // resume.
                if (m.Island.VisitedCount == 0 && m.Island.DistanceMeters < 1.0)
                    return Finish(m, ExplorationMissionEnd.Refused, gate, false);
                return BeginReturn(m, ExplorationMissionEnd.TripEnded, true, gate, in f);
            }
            // A gate that needs a keep-alive is polled every frame; after more than 20 s of not
            // ready the mission turns home on Timeout.
            if (m.GateNeeds && !gate.ReadyToLeave())
            {
                m.WaitSeconds += f.Dt;
                if (m.WaitSeconds > 20.0)
                    return BeginReturn(m, ExplorationMissionEnd.Timeout, true, gate, in f);
                return Hold(m, ExplorationStatusCode.Waiting, false);
            }
            leave = true;
            return null;
        }

        /// <summary>One step away from a cell the companion could not reach: the
        /// nearest known safe, unvisited and unblocked cell beyond a ring of two and a
        /// half cells, after which the island is resumed.</summary>
        private static bool TryRelocate(ExplorationMission m, in ExplorationFrame f,
            ExplorationObservation obs, ObservedPlaceBook book)
        {
            ExplorationIslandState isl = m.Island;
            // Relocations only ever grows, so a mission relocates at most eight times.
            if (m.Relocations >= 8) return false;

            bool found = false;
            ExplorationCell best = default(ExplorationCell);
            double bestd = double.MaxValue;
            // Cells within 2.5 cells are excluded so the jump leaves the failing neighbourhood;
            // with 8 m cells, anything within 20 m is skipped. Because the distance comparison is
            // strict, the first cell met at an equal distance keeps the place.
            double ring = 2.5 * isl.Options.CellMeters;
            foreach (KeyValuePair<ExplorationCell, ExplorationCellFact> kv in isl.Cells)
            {
                ExplorationCell c = kv.Key;
                ExplorationCellFact fact = kv.Value;
                if (isl.Visited.Contains(c) || m.Blocked.Contains(c) || isl.Skipped.Contains(c)) continue;
                if (fact.Water || fact.Danger || fact.SlopeDegrees > isl.Options.MaxSlopeDegrees) continue;
                // A biome of 0 counts as unknown and does not exclude the cell.
                if (m.BiomeOnly && fact.ObservedBiome != 0u && fact.ObservedBiome != m.BaseBiome) continue;
                double wx = isl.CenterX(c), wz = isl.CenterZ(c);
                double dx = wx - f.X, dz = wz - f.Z;
                double d = Math.Sqrt(dx * dx + dz * dz);
                if (d <= ring || d >= bestd) continue;
                best = c; bestd = d; found = true;
            }
            // If no cell qualifies, or the island refuses to resume, no mission state changes.
            if (!found || !isl.Resume(obs, book)) return false;
            m.Relocating = true;
            m.Relocation = best;
            m.Relocations++;
            m.RelocationElapsed = 0.0;
            m.WaitSeconds = 0.0;
            return true;
        }

        private static ExplorationStep Relocate(ExplorationMission m, in ExplorationFrame f,
            IExplorationObservationAdapter world, ICampaignTripGate gate)
        {
            ExplorationIslandState isl = m.Island;
            ExplorationCellFact fact;
            // A target cell no longer in memory ends the relocation and returns control to the
            // planner on the next frame.
            if (!isl.Cells.TryGetValue(m.Relocation, out fact)) { m.Relocating = false; return Hold(m, ExplorationStatusCode.Waiting, true); }
            double wx = isl.CenterX(m.Relocation), wz = isl.CenterZ(m.Relocation);
            double dx = wx - f.X, dz = wz - f.Z;
            double rem = Math.Sqrt(dx * dx + dz * dz);
            // The relocation is abandoned after more than 90 s of frames.
            m.RelocationElapsed += f.Dt;
            if (rem <= MaxHoldSeconds || m.RelocationElapsed > 90.0)
            {
                m.Relocating = false;
                return Hold(m, ExplorationStatusCode.Waiting, true);
            }

            bool leave;
            ExplorationStep? answered = Gate(m, in f, gate,
                new CampaignPoint((float)wx, (float)fact.Height, (float)wz), out leave);
            if (answered.HasValue) return answered.Value;
            if (!leave) return Hold(m, ExplorationStatusCode.Waiting, false);

            return new ExplorationStep(ExplorationStepKind.Walk, wx, fact.Height, wz, 6.0f,
                ExplorationStatusCode.Relocating, "", false, false, false);
        }

        // --------------------------------------------------------------- returning

        /// <summary>Ends the outbound part: pauses the island when the mission may
        /// resume, stops it otherwise, closes the trip and issues the walk home.</summary>
        private static ExplorationStep BeginReturn(ExplorationMission m, ExplorationMissionEnd end,
            bool resumable, ICampaignTripGate gate, in ExplorationFrame f, string note = "")
        {
            ExplorationIslandState isl = m.Island;
            // The end note is capped at 240 characters.
            m.EndNote = note.Length > 240
                ? note.Substring(0, 240) : note;
            m.End = end;
            m.Stage = ExplorationMissionStage.Returning;
            m.ReturnElapsed = 0.0;
            m.Relocating = false;
            m.WaitSeconds = 0.0;

            if (resumable)
            {
                if (isl.Phase == ExplorationIslandPhase.Active)
                    PauseIsland(isl, PauseReason(end));
                // Even a resumable end only pauses afterwards if the island really is paused now.
                // An island that was already Stopped makes the return end the mission.
                m.AfterReturnPause = (isl.Phase == ExplorationIslandPhase.Paused);
            }
            else
            {
                m.AfterReturnPause = false;
                if (isl.Phase == ExplorationIslandPhase.Active || isl.Phase == ExplorationIslandPhase.Paused)
                    isl.Stop(ExplorationIslandReason.Cancelled);
            }

            // The trip is closed here and again on arrival. EndTrip swallows failures, so closing
            // it twice cannot throw.
            EndTrip(gate, m.TaskId);
            // first=true keeps this frame's Dt out of the return window and marks the step as
            // changed.
            return Returning(m, in f, gate, true);
        }

        private static ExplorationStep Returning(ExplorationMission m, in ExplorationFrame f,
            ICampaignTripGate gate, bool first = false)
        {
            ExplorationIslandState isl = m.Island;
            // The walk aims at the owner when present, else at the base. A bounded
            // window keeps a blocked home walk from holding the companion forever.
            double tx = f.OwnerPresent ? f.OwnerX : isl.BaseX;
            double ty = f.OwnerPresent ? f.OwnerY : isl.BaseY;
            double tz = f.OwnerPresent ? f.OwnerZ : isl.BaseZ;
            double rem = Flat(f.X, f.Z, tx, tz);
            if (!first) m.ReturnElapsed += f.Dt;

            // The mission is home within 6 m horizontally, or after 600 s of returning whether
            // home or not.
            if (rem <= 6.0 || m.ReturnElapsed > 600.0)
            {
                // Home: close the trip and give the island - or the whole mission - back.
                EndTrip(gate, m.TaskId);

                if (m.AfterReturnPause)
                { m.Stage = ExplorationMissionStage.Paused; m.PausedSeconds = 0.0; }
                else
                {
                    m.Stage = ExplorationMissionStage.Done;
                }
                return new ExplorationStep(m.Stage == ExplorationMissionStage.Done ? ExplorationStepKind.Done : ExplorationStepKind.Hold,
                    f.X, f.Y, f.Z, 0.0f,
                    m.Stage == ExplorationMissionStage.Done ? ExplorationStatusCode.Done : ExplorationStatusCode.Paused,
                    "", true, true, true);
            }
            return new ExplorationStep(ExplorationStepKind.Walk, tx, ty, tz, 5.0f,
                ExplorationStatusCode.Returning, "", first, false, false);
        }

        // ------------------------------------------------------------------ paused

        private static ExplorationStep Paused(ExplorationMission m, in ExplorationFrame f,
            IExplorationObservationAdapter world, ICampaignTripGate gate, ObservedPlaceBook book)
        {
            m.PausedSeconds += f.Dt;
            // A resume is attempted at most once every 5 s of pause.
            if (m.ManualHold || m.PausedSeconds < 5.0 || !CanAutoResume(m, in f))
                return Hold(m, ExplorationStatusCode.Paused, false);

            // The timer is reset before the attempt, so a failed Resume waits another 5 s.
            m.PausedSeconds = 0.0;
            // The 31st attempt sets ManualHold instead, so only the player's resume restarts the
            // mission.
            if (++m.AutoResumeTries > 30)
            {
                m.ManualHold = true;
                return Hold(m, ExplorationStatusCode.Paused, true);
            }
            ExplorationIslandState isl = m.Island;
            Probe(m, in f, world);
            ExplorationObservation obs = Observation(m, in f);
            if (!isl.Resume(obs, book))
                return Hold(m, ExplorationStatusCode.Paused, false);

            m.Stage = ExplorationMissionStage.Outbound;
            m.EndNote = "";
            m.WaitSeconds = 0.0;
            m.BlockedInRow = 0;
            m.LastGateTicks = long.MinValue;  // the gate window was closed on the pause
            // With LastGateTicks at long.MinValue, the first walk asks the gate afresh, so this
            // cleared answer is never used.
            m.GateAllowed = false;
            return Hold(m, ExplorationStatusCode.Waiting, true);
        }

        /// <summary>A pause the mission may end on its own. Battle, hunger and
        /// overweight wait for conditions that clear while the companion is still in
        /// the field; a closing window or a fault waits for the ground itself to
        /// change. Thirty attempts is the explicit budget; after it the manual-hold
        /// fact is the final answer.</summary>
        public static bool CanAutoResume(ExplorationMission m, in ExplorationFrame f)
        {
            if (m.ManualHold) return false;
            if (m.Stage != ExplorationMissionStage.Paused) return false;
            if (m.Island.Phase != ExplorationIslandPhase.Paused) return false;
            // Any live condition blocks a resume, whatever the end was.
            if (f.Threat || f.Hungry || f.Overweight || f.Night || f.LowVitals) return false;
            if (f.Swimming || f.OnShip || f.Interior || !f.Dry) return false;
            // Cancelled, Hold, Refused, Completed and the budget ends are not listed, so they
            // never resume on their own.
            switch (m.End)
            {
                case ExplorationMissionEnd.Threat:
                case ExplorationMissionEnd.Hunger:
                case ExplorationMissionEnd.Weight:
                case ExplorationMissionEnd.Night:
                case ExplorationMissionEnd.TripEnded:
                case ExplorationMissionEnd.Blocked:
                case ExplorationMissionEnd.Vitals:
                case ExplorationMissionEnd.Reload:
                case ExplorationMissionEnd.Timeout:
                    return true;
                default: return false;
            }
        }

        /// <summary>The hunger-pause predicate: true while this mission is paused on
        /// hunger and the companion is still hungry.</summary>
        public static bool HeldByHunger(ExplorationMission m, bool hungryNow)
            => m != null && hungryNow && m.Stage == ExplorationMissionStage.Paused
            && m.End == ExplorationMissionEnd.Hunger;

        /// <summary>Player action "resume" - clears the manual and auto holds for a
        /// paused mission, nothing for any other stage.</summary>
        public static bool ResumeByCommand(ExplorationMission m)
        {
            if (m == null || m.Stage != ExplorationMissionStage.Paused) return false;
            if (m.Island.Phase != ExplorationIslandPhase.Paused) return false;
            m.ManualHold = false;
            // Eligible on the next host frame: the player already said it is time,
            // and the auto-resume budget starts afresh.
            m.PausedSeconds = 5.0;
            m.AutoResumeTries = 0;
            // Without this rewrite a mission held, cancelled or refused could never auto-resume,
            // because CanAutoResume rejects those ends; Reload is on its list.
            if (m.End == ExplorationMissionEnd.Cancelled || m.End == ExplorationMissionEnd.Hold
                || m.End == ExplorationMissionEnd.Refused)
                m.End = ExplorationMissionEnd.Reload;   // describe a resume honestly
            return true;
        }

        /// <summary>The player's "hold". From the outbound stage the island is paused
        /// where it is and the mission waits for "resume" or "return"; from anywhere
        /// else only the manual-hold fact rides. The trip is closed either way.</summary>
        public static void HoldByCommand(ExplorationMission m, ICampaignTripGate gate)
        {
            if (m == null || m.Stage == ExplorationMissionStage.Done) return;
            ExplorationIslandState isl = m.Island;
            m.ManualHold = true;
            m.Relocating = false;
            m.WaitSeconds = 0.0;
            if (m.Stage == ExplorationMissionStage.Outbound)
            {
                // Hold is not an auto-resumable end, and ManualHold is set as well, so only the
                // player's resume restarts the mission.
                m.End = ExplorationMissionEnd.Hold;
                // A paused island already holds; an active one is paused.
                if (isl.Phase == ExplorationIslandPhase.Active)
                    PauseIsland(isl, ExplorationIslandReason.Reload);
                m.AfterReturnPause = true;
                m.Stage = ExplorationMissionStage.Paused;
                m.PausedSeconds = 0.0;
            }
            // Returning or already paused: nothing is interrupted, the manual hold
            // applies after it.
            EndTrip(gate, m.TaskId);
        }

        // ------------------------------------------------------------------ cancel

        public static void Cancel(ExplorationMission m, ICampaignTripGate gate)
        {
            if (m == null || m.Stage == ExplorationMissionStage.Done) return;
            switch (m.Stage)
            {
                case ExplorationMissionStage.Outbound:
                    // The next machine step owns the walk home: it can read the
                    // companion's live position.
                    m.CancelPending = true;
                    break;
                case ExplorationMissionStage.Returning:
                    // The return itself was already what was asked; it just no
                    // longer ends in a pause.
                    m.AfterReturnPause = false;
                    m.End = ExplorationMissionEnd.Cancelled;
                    if (m.Island.Phase == ExplorationIslandPhase.Active
                        || m.Island.Phase == ExplorationIslandPhase.Paused)
                        m.Island.Stop(ExplorationIslandReason.Cancelled);
                    break;
                default:
                    // Only Paused reaches here, since Done returned early.
                    Finish(m, ExplorationMissionEnd.Cancelled, gate, true);
                    break;
            }
        }

        // ------------------------------------------------------------------- done

        private static ExplorationStep Finish(ExplorationMission m, ExplorationMissionEnd end,
            ICampaignTripGate gate, bool stopIsland)
        {
            ExplorationIslandState isl = m.Island;
            m.End = end;
            m.EndNote = "";
            m.Stage = ExplorationMissionStage.Done;
            m.Relocating = false;
            if (stopIsland)
            {
                if (isl.Phase == ExplorationIslandPhase.Active || isl.Phase == ExplorationIslandPhase.Paused)
                    isl.Stop(end == ExplorationMissionEnd.NewCommand
                        ? ExplorationIslandReason.NewCommand : ExplorationIslandReason.Cancelled);
            }
            EndTrip(gate, m.TaskId);
            return Done(m, true);
        }

        private static ExplorationStep Done(ExplorationMission m, bool changed)
        {
            // The last-known place rides unchanged so a finished mission still has a
            // usable position.
            return new ExplorationStep(ExplorationStepKind.Done,
                m.Island.X, m.Island.Y, m.Island.Z, 0.0f,
                ExplorationStatusCode.Done, "", changed, false, changed);
        }

        private static ExplorationStep Hold(ExplorationMission m, ExplorationStatusCode code, bool changed)
            => new ExplorationStep(ExplorationStepKind.Hold,
                m.Island.X, m.Island.Y, m.Island.Z, 0.0f, code, "", changed, false, false);

        private static void EndTrip(ICampaignTripGate gate, string taskId)
        {
            // The machine must not throw out of a host frame over a trip it could
            // not close.
            try { gate.End(taskId); } catch (Exception) { }
        }

        private static string Num(double v)
            => v.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>What a "nowhere to go" ending says: which cell, and why nothing
        /// of it was left.</summary>
        private static string NoFrontierNote(ExplorationMission m, in ExplorationFrame f,
            ObservedPlaceBook book)
        {
            ExplorationIslandState isl = m.Island;
            ExplorationCell here = ExplorationCell.At(
                f.X, f.Z, isl.Options.CellMeters);
            string why = ExplorationIslandPlanner.UnsafeReason(isl, here, f.NowTicks, book);
            if (why.Length > 0 && m.Blocked.Contains(here)) why += ", blocked by a refused walk";
            string s = "no frontier from cell " + here.X + "/" + here.Z + ": " +
                       (why.Length > 0 ? "the cell under the companion is not safe (" + why + ")"
                                       : "the cell is safe but no unvisited reachable cell is left") +
                       "; visited " + isl.VisitedCount + ", skipped " + isl.SkippedCount +
                       ", blocked " + m.Blocked.Count + ", known cells " + isl.CellCount +
                       ", refused walks in a row " + m.BlockedInRow;
            return s;
        }

        // ----------------------------------------------------------------- shared

        private static double Flat(double x, double z, double a, double b)
        {
            double dx = x - a, dz = z - b;
            // Horizontal distance only: offsets of 3 and 4 give 5.
            return Math.Sqrt(dx * dx + dz * dz);
        }

        private static ExplorationIslandReason PauseReason(ExplorationMissionEnd end)
        {
            switch (end)
            {
                case ExplorationMissionEnd.Threat: return ExplorationIslandReason.Threat;
                case ExplorationMissionEnd.Hunger: return ExplorationIslandReason.Hunger;
                case ExplorationMissionEnd.Weight: return ExplorationIslandReason.Weight;
                case ExplorationMissionEnd.Night: return ExplorationIslandReason.Night;
                // Every other end pauses the island as Reload.
                default: return ExplorationIslandReason.Reload;
            }
        }

        /// <summary>A direct pause: the island drops its target and its revision
        /// moves on.</summary>
        private static void PauseIsland(ExplorationIslandState isl, ExplorationIslandReason reason)
        {
            isl.Phase = ExplorationIslandPhase.Paused;
            isl.Reason = reason;
            isl.HaveTarget = false;
            isl.Revision = ExplorationIslandRules.Add(isl.Revision);
        }

        private static ExplorationObservation Observation(ExplorationMission m, in ExplorationFrame f)
        {
            ExplorationIslandState isl = m.Island;
            // The last two observation flags are always false from this machine.
            return new ExplorationObservation(isl.WorldUid, isl.NpcId, isl.Commander, isl.CommandId, f.NowTicks,
                f.X, f.Y, f.Z, f.Dry, f.Threat, f.Hungry, f.Overweight, f.Night, false, false);
        }

        /// <summary>Record what the world already knows about the neighbourhood,
        /// once per cell per <see cref="ProbeTicks"/>. A cell the world no longer
        /// reports keeps its remembered ground but is marked unloaded; a probed cell
        /// that is dangerous or refused a walk is admitted as danger.</summary>
        private static void Probe(ExplorationMission m, in ExplorationFrame f,
            IExplorationObservationAdapter world)
        {
            ExplorationIslandState isl = m.Island;
            // An island that is stopped or not started is never probed.
            if (isl.Phase == ExplorationIslandPhase.Stopped || isl.Phase == ExplorationIslandPhase.Disabled) return;
            double cell = isl.Options.CellMeters;
            ExplorationCell here = ExplorationCell.At(f.X, f.Z, cell);
            // Past 400 entries the whole memory is cleared, so every nearby cell is probed again
            // on this frame.
            if (m.Probed.Count > ExplorationMissionMachine.MaximumProbed) m.Probed.Clear();
            // A radius of 2 cells gives a 5 by 5 sweep, up to 25 cells per frame.
            for (int dx = -ExplorationMissionMachine.ProbeRadiusCells; dx <= ExplorationMissionMachine.ProbeRadiusCells; dx++)
            for (int dz = -ExplorationMissionMachine.ProbeRadiusCells; dz <= ExplorationMissionMachine.ProbeRadiusCells; dz++)
            {
                ExplorationCell c = new ExplorationCell(here.X + dx, here.Z + dz);
                long last;
                if (m.Probed.TryGetValue(c, out last) && f.NowTicks - last < ExplorationMissionMachine.ProbeTicks) continue;
                // Cells centred beyond the mission radius are neither probed nor recorded.
                if (Flat(isl.CenterX(c), isl.CenterZ(c), isl.BaseX, isl.BaseZ) > isl.Options.MaxRadius) continue;
                // The time is stamped before probing, so a failed probe also waits ProbeTicks
                // before it is tried again.
                m.Probed[c] = f.NowTicks;
                ExplorationCellFact fact;
                bool ok = world.TryProbeLoadedCell(isl.WorldUid, c, out fact);
                if (!ok)
                {
                    ExplorationCellFact previous;
                    // Only a cell remembered as loaded and older than this frame is rewritten as
                    // unloaded. One already unloaded is left alone.
                    if (isl.Cells.TryGetValue(c, out previous) && previous.Loaded && previous.ObservedTicks < f.NowTicks)
                        isl.AdmitCell(new ExplorationCellFact(isl.WorldUid, c, f.NowTicks,
                            previous.Height, previous.SlopeDegrees, false, previous.Water, previous.Danger,
                            previous.ObservedBiome), f.NowTicks);
                    continue;
                }
                // A cell of another biome is dropped and never admitted.
                if (m.BiomeOnly && fact.ObservedBiome != 0u && fact.ObservedBiome != m.BaseBiome) continue;
                // A cell that once refused a walk is admitted as danger on every later probe.
                bool blocked = fact.Danger || m.Blocked.Contains(c);
                isl.AdmitCell(new ExplorationCellFact(isl.WorldUid, c, f.NowTicks,
                    fact.Height, fact.SlopeDegrees, fact.Loaded, fact.Water, blocked,
                    fact.ObservedBiome), f.NowTicks);
            }
        }
    }
}
