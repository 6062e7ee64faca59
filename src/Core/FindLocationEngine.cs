/*
 * Runs a companion's search for a place of one kind around a base point, one observation per call:
 * Step takes a FindLocationObservation and returns a FindLocationDecision to walk, dwell, hold or
 * finish. Stages go Idle, Recall, Travel, Dwell, and end either in Found or in Return followed by
 * NotFound, with Aborted as the hard stop. Recall, and the start of every travel or dwell tick,
 * check the observed-place book for a match before anything else. Otherwise PlanNext scores grid
 * cells around the base, keyed by CellOf, to choose the next spot to visit. The searched, skipped
 * and biome cell sets live beside a FindLocationSnapshot, and Snapshot and Restore carry them
 * across saves.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class FindLocationEngine
    {
        /// <summary>
        /// Persistent search state; every stage, counter and target read by the public properties
        /// comes from here and is what Snapshot copies out.
        /// </summary>
        private readonly FindLocationSnapshot s;
        public FindLocationSpec Spec { get; }
        public FindStage Stage { get { return s.Stage; } }
        public FindStop Stop { get { return s.Stop; } }
        public FindAsk Ask { get { return s.Ask; } }
        /// <summary>
        /// Found, NotFound and Aborted are final: Step, Cancel and BeginReturn do nothing once one
        /// of them is reached.
        /// </summary>
        public bool Terminal { get { return s.Stage == FindStage.Found || s.Stage == FindStage.NotFound || s.Stage == FindStage.Aborted; } }
        public double Elapsed { get { return s.Elapsed; } }
        public float PathMeters { get { return s.PathMeters; } }
        public int Dwells { get { return s.Dwells; } }
        /// <summary>
        /// The cell counts and the planning counters below reflect the live sets and the most
        /// recent PlanNext run, not the snapshot.
        /// </summary>
        public int SearchedCells { get { return searched.Count; } }
        public int SkippedCells { get { return skipped.Count; } }
        public int RemainingCandidates { get { return remainingCandidates; } }
        public int PlannedKnownMatching { get { return plannedClassA; } }
        public int PlannedFrontier { get { return plannedClassB; } }
        public int OwnBiomeCells { get { return ownBiomes.Count; } }
        public bool Found { get { return s.Stage == FindStage.Found; } }
        /// <summary>
        /// Status is not part of the snapshot, so a restored engine starts with the default value
        /// until its next Step sets it.
        /// </summary>
        public FindStatus Status { get; private set; }
        public bool HaveTarget { get { return s.HaveTarget; } }
        public float TargetX { get { return s.TargetX; } }
        public float TargetZ { get { return s.TargetZ; } }
        public int FoundPlaceId { get { return s.FoundPlaceId; } }
        public KeyValuePair<float, float> FoundXZ { get { return new KeyValuePair<float, float>(s.FoundX, s.FoundZ); } }
        public int Attempts { get { return s.Attempts; } }

        public int CoveragePercent
        {
            get
            {
                // Example: 30 searched cells and 90 left at the last plan give round(100*30/120) =
                // 25 percent; before any planning or search the total is 0 and the result is 0.
                int a = searched.Count, b = remainingCandidates, tot = a + b;
                return tot == 0 ? 0 : (int)Math.Round(100.0 * a / tot);
            }
        }

        /// <summary>
        /// Caps for the cell sets; Search, Skip and NoteBiome stop adding at these sizes, and
        /// Snapshot trims to them.
        /// </summary>
        private const int SearchedMax = 1500;
        private const int SkippedMax = 600;
        private const int OwnBiomesMax = 400;
        /// <summary>
        /// Longest simulated step accepted per Step call; larger or negative dt values are clamped
        /// in Step.
        /// </summary>
        private const float SimMaxDt = 1f;
        /// <summary>
        /// Hard stop from Step itself once elapsed time passes MaxSeconds by this much, in any
        /// stage.
        /// </summary>
        private const double AbortGraceSeconds = 840.0;
        /// <summary>
        /// Shorter grace that only StepReturn applies while walking home.
        /// </summary>
        private const double ReturnGraceSeconds = 420.0;
        /// <summary>
        /// Account ignores a position jump larger than max(TeleportFloor, SpeedCap*dt) as a
        /// teleport.
        /// </summary>
        private const float TeleportFloor = 8f;
        private const float SpeedCap = 10f;
        private const double BookCheckInterval = 1.0;
        private const float DangerAbortSeconds = 20f;
        private const float ReachMeters = 8f;
        private const float TargetStopMetres = 3f;
        private const float PassedMeters = 14f;
        private const double DwellMinSeconds = 1.0;
        private const double DwellMaxSeconds = 6.0;
        private const float ReturnArriveMetres = 9f;
        /// <summary>
        /// Limits PlanNext to a grid at most 63 cells on a side, whatever the effective radius.
        /// </summary>
        private const int MaxRing = 31;
        /// <summary>
        /// Planned trips are costed as 1.3 times the straight out-and-back distance against the
        /// path budget.
        /// </summary>
        private const float TripBuffer = 1.3f;
        private const double ScoreDistanceWeight = 0.05;
        private const double ScoreBaseWeight = 1.0 / 60.0;
        private const double ScoreRingWeight = 0.5;
        private const float DangerPlaceMetres = 30f;
        private const string BossAltarDetail = "BossAltar";

        /// <summary>
        /// Keys are packed cell keys from Pack or CellOf, relative to the spec's base point.
        /// </summary>
        private readonly HashSet<long> searched = new HashSet<long>();
        /// <summary>
        /// The byte value holds the FindSkip reason; a skipped cell is never planned again.
        /// </summary>
        private readonly Dictionary<long, byte> skipped = new Dictionary<long, byte>();
        /// <summary>
        /// Biome seen by the companion itself per cell, which PlanNext trusts over the map's view.
        /// </summary>
        private readonly Dictionary<long, uint> ownBiomes = new Dictionary<long, uint>();
        /// <summary>
        /// Reused by every DangerNear call, so no new list is created for each scored candidate.
        /// </summary>
        private readonly List<ObservedPlace> nearBuffer = new List<ObservedPlace>(16);
        private int dwellStartPasses;
        private int remainingCandidates;
        private int plannedClassA;
        private int plannedClassB;
        /// <summary>
        /// -1 means no baseline pass count yet, so the first observed count is only recorded and
        /// marks nothing.
        /// </summary>
        private int lastPasses = -1;
        private float dangerHold;
        private bool navReset;
        private bool pendingReload;
        private long lastBookVersion = -1;
        /// <summary>
        /// Negative infinity makes the first CheckBook run regardless of its one-second throttle.
        /// </summary>
        private double lastBookCheck = double.NegativeInfinity;
        private bool haveLast;
        private float lastX = float.NaN, lastZ = float.NaN;
        /// <summary>
        /// Fractional night time carried over until a whole second can be added to NightSeconds.
        /// </summary>
        private double nightAcc;

        public FindLocationEngine(FindLocationSpec spec)
        {
            // Both constructors rely on a valid spec; this one always starts a fresh search at
            // Idle.
            Spec = spec ?? throw new ArgumentNullException("spec");
            string why; if (!spec.Valid(out why)) throw new ArgumentException("Invalid find-location spec: " + why, "spec");
            s = new FindLocationSnapshot { Stage = FindStage.Idle };
        }

        private FindLocationEngine(FindLocationSpec spec, FindLocationSnapshot snapshot)
        {
            // pendingReload makes the first Step after a restore drop transient tracking that the
            // snapshot does not hold.
            Spec = spec; s = snapshot; pendingReload = true;
            // Example: TotalCells 120 with 45 searched restores 75 remaining candidates; it is
            // clamped at zero if the snapshot lists more searched cells than the total.
            remainingCandidates = Math.Max(0, snapshot.TotalCells - snapshot.Searched.Count);
            foreach (long c in snapshot.Searched) searched.Add(c);
            foreach (KeyValuePair<long, byte> w in snapshot.Skipped) skipped[w.Key] = w.Value;
            foreach (KeyValuePair<long, uint> w in snapshot.OwnBiomes) ownBiomes[w.Key] = w.Value;
        }

        public static FindLocationEngine Restore(FindLocationSpec spec, FindLocationSnapshot snapshot)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            string why; if (!spec.Valid(out why)) throw new ArgumentException("Invalid find-location spec: " + why, "spec");
            // The snapshot is copied first, so the caller's object and its lists are not shared
            // with the engine.
            return new FindLocationEngine(spec, Copy(snapshot));
        }

        public FindLocationSnapshot Snapshot()
        {
            FindLocationSnapshot o = Copy(s);
            // Lists are sorted by key so the output order is deterministic; when a list is over
            // its cap the lowest keys are removed and the highest ones kept.
            o.Searched = new List<long>(searched); o.Searched.Sort();
            if (o.Searched.Count > SearchedMax) o.Searched.RemoveRange(0, o.Searched.Count - SearchedMax);
            o.Skipped = new List<KeyValuePair<long, byte>>(skipped);
            o.Skipped.Sort(delegate(KeyValuePair<long, byte> a, KeyValuePair<long, byte> b) { return a.Key.CompareTo(b.Key); });
            if (o.Skipped.Count > SkippedMax) o.Skipped.RemoveRange(0, o.Skipped.Count - SkippedMax);
            o.OwnBiomes = new List<KeyValuePair<long, uint>>(ownBiomes);
            o.OwnBiomes.Sort(delegate(KeyValuePair<long, uint> a, KeyValuePair<long, uint> b) { return a.Key.CompareTo(b.Key); });
            if (o.OwnBiomes.Count > OwnBiomesMax) o.OwnBiomes.RemoveRange(0, o.OwnBiomes.Count - OwnBiomesMax);
            // The checked cells plus what was left at the last planning pass.
            o.TotalCells = searched.Count + remainingCandidates;
            return o;
        }

        private static FindLocationSnapshot Copy(FindLocationSnapshot f)
        {
            // Every list is rebuilt as a new List, so the copy and the source can be changed
            // independently.
            return new FindLocationSnapshot
            {
                Stage = f.Stage, Stop = f.Stop, Ask = f.Ask,
                Elapsed = f.Elapsed, DwellElapsed = f.DwellElapsed, PathMeters = f.PathMeters,
                Dwells = f.Dwells, Attempts = f.Attempts, BlockedStreak = f.BlockedStreak,
                Passes = f.Passes, NightSeconds = f.NightSeconds,
                StartX = f.StartX, StartY = f.StartY, StartZ = f.StartZ,
                TargetX = f.TargetX, TargetZ = f.TargetZ, HaveTarget = f.HaveTarget, TargetCell = f.TargetCell,
                FoundPlaceId = f.FoundPlaceId, FoundX = f.FoundX, FoundY = f.FoundY, FoundZ = f.FoundZ,
                FoundGivenByPlayer = f.FoundGivenByPlayer, TotalCells = f.TotalCells,
                Searched = new List<long>(f.Searched), Skipped = new List<KeyValuePair<long, byte>>(f.Skipped),
                OwnBiomes = new List<KeyValuePair<long, uint>>(f.OwnBiomes)
            };
        }

        // Cell keys pack (x,z) into one number.
        public long CellOf(float x, float z)
        {
            // Rounding makes each cell centred on a multiple of CellMeters from the base; with
            // base 0 and 40 m cells, x = 59 gives ix = 1 and x = 61 gives ix = 2.
            int ix = (int)Math.Round((x - Spec.BaseX) / Spec.CellMeters);
            int iz = (int)Math.Round((z - Spec.BaseZ) / Spec.CellMeters);
            return Pack(ix, iz);
        }

        /// <summary>
        /// Each index is offset by 32768; ix goes into the bits above bit 20 and iz into the low
        /// bits, so (0,0) packs to (32768 &lt;&lt; 20) | 32768.
        /// </summary>
        private static long Pack(int ix, int iz) { return ((long)(ix + 32768) << 20) | (uint)(iz + 32768); }

        private static void Unpack(long key, out int ix, out int iz)
        {
            // Reverses Pack: the low 20 bits hold iz and the remaining high bits hold ix, each
            // minus the 32768 offset.
            iz = (int)(key & 0xFFFFF) - 32768;
            ix = (int)(key >> 20) - 32768;
        }

        public void CenterOf(long key, out float x, out float z)
        {
            int ix, iz; Unpack(key, out ix, out iz);
            x = Spec.BaseX + ix * Spec.CellMeters;
            z = Spec.BaseZ + iz * Spec.CellMeters;
        }

        public static bool ValidCell(long key)
        {
            if (key < 0) return false;
            int ix, iz; Unpack(key, out ix, out iz);
            // Accepts only non-negative keys whose indices are within 32000 and that rebuild to
            // the same key, which rejects keys with stray bits in the low field.
            return Math.Abs(ix) <= 32000 && Math.Abs(iz) <= 32000 && Pack(ix, iz) == key;
        }

        public bool IsSearched(float x, float z) { return searched.Contains(CellOf(x, z)); }
        public void NoteBiome(float x, float z, uint biome)
        {
            // A zero biome or a NaN position is not recorded; once the map is full only cells
            // already in it can be updated.
            if (biome == 0 || float.IsNaN(x) || float.IsNaN(z)) return;
            long k = CellOf(x, z);
            if (ownBiomes.ContainsKey(k) || ownBiomes.Count < OwnBiomesMax) ownBiomes[k] = biome;
        }

        public FindLocationDecision Step(FindLocationObservation obs)
        {
            if (obs == null) throw new ArgumentNullException("obs");
            // After the search ends, every call just repeats the final decision without touching
            // any state.
            if (Terminal) return Finished();
            if (float.IsNaN(obs.X) || float.IsNaN(obs.Z) || float.IsInfinity(obs.X) || float.IsInfinity(obs.Z))
                return HoldDecision(FindStatus.Paused);
            // Example: a dt of 2.5 is counted as 1 second, and NaN or negative dt counts as 0.
            float dt = float.IsNaN(obs.Dt) || obs.Dt < 0f ? 0f : obs.Dt > SimMaxDt ? SimMaxDt : obs.Dt;
            // Time and distance are accounted before the death and time-limit checks, so the tick
            // that crosses a limit is still counted.
            Account(obs, dt);
            NoteBiome(obs.X, obs.Z, obs.BiomeHere);
            if (obs.Dead) { End(FindStop.Dead); return Finished(); }
            if (s.Elapsed > Spec.MaxSeconds + AbortGraceSeconds) { End(FindStop.TimeBudget); return Finished(); }
            if (pendingReload) ApplyReload(obs);
            // Losing the right starts the trip home even when this instance is not the executor;
            // the switch below then continues the return, or finishes if it already completed.
            if (obs.NoRight && s.Stage != FindStage.Return) BeginReturn(FindStop.NoRight, FindAsk.None, obs);
            // A non-executor keeps accounting and biome notes but gets no movement decision.
            if (!obs.Executor) return HoldDecision(FindStatus.Paused);
            switch (s.Stage)
            {
                case FindStage.Idle: s.Stage = FindStage.Recall; return StepRecall(obs);
                case FindStage.Recall: return StepRecall(obs);
                case FindStage.Travel: return StepTravel(obs, dt);
                case FindStage.Dwell: return StepDwell(obs, dt);
                case FindStage.Return: return StepReturn(obs, dt);
                default: return Finished();
            }
        }

        // Simulation-seconds and simulated distance — never wall time or frames.
        private void Account(FindLocationObservation obs, float dt)
        {
            s.Elapsed += dt;
            if (obs.Night)
            {
                // Example: three night ticks of 0.4 s add 1 to NightSeconds and leave 0.2 s
                // carried over.
                nightAcc += dt; if (nightAcc >= 1.0) { s.NightSeconds += (int)nightAcc; nightAcc -= (int)nightAcc; }
            }
            if (haveLast)
            {
                float dx = obs.X - lastX, dz = obs.Z - lastZ;
                float step = (float)Math.Sqrt(dx * dx + dz * dz);
                // With dt 0.5 the limit is max(8, 5) = 8 m; with dt 1 it is 10 m. A longer step is
                // not added, but the position below still moves on.
                if (step <= Math.Max(TeleportFloor, SpeedCap * dt)) s.PathMeters += step;
            }
            lastX = obs.X; lastZ = obs.Z; haveLast = true;
        }

        private void End(FindStop stop)
        {
            if (Terminal) return;
            // The first stop reason wins; later calls only change the stage.
            if (s.Stop == FindStop.None) s.Stop = stop;
            s.Stage = FindStage.Aborted; Status = FindStatus.Idle; s.HaveTarget = false;
        }

        private void Complete(FindStop stop, FindAsk ask)
        {
            // A found-type reason may be replaced, while any other reason already set is kept.
            if (s.Stop == FindStop.None || s.Stop == FindStop.Found || s.Stop == FindStop.FoundKnown) s.Stop = stop;
            if (s.Ask == FindAsk.None) s.Ask = ask;
            s.Stage = FindStage.NotFound;
            // A pending question for the player makes the status Asking rather than NotFound.
            Status = ask == FindAsk.None ? FindStatus.NotFound : FindStatus.Asking;
            s.HaveTarget = false;
        }

        private FindLocationDecision Finished()
        {
            return new FindLocationDecision { Kind = FindDecisionKind.Finished, Status = Status, Stop = s.Stop, Ask = s.Ask };
        }

        private FindLocationDecision HoldDecision(FindStatus status)
        {
            Status = status;
            return new FindLocationDecision { Kind = FindDecisionKind.Hold, Status = status };
        }

        private void ApplyReload(FindLocationObservation obs)
        {
            // Clearing haveLast keeps the first post-restore move out of PathMeters, and resetting
            // the book version forces a fresh book check.
            pendingReload = false; s.HaveTarget = false; haveLast = false;
            lastPasses = -1; lastBookVersion = -1;
            // dwellStartPasses is not in the snapshot, so an interrupted dwell, like an
            // interrupted recall, resumes as travel and plans again.
            if (s.Stage == FindStage.Dwell || s.Stage == FindStage.Recall) s.Stage = FindStage.Travel;
        }

        // ------------------------------------------------------------------ RECALL

        private FindLocationDecision StepRecall(FindLocationObservation obs)
        {
            // A known match ends the search at once, before any night, weather, health or danger
            // check.
            ObservedPlace known = BestKnown(obs);
            if (known != null) return FoundDecision(known, FindStop.FoundKnown);
            // The starting position is recorded only when no known place is found.
            s.StartX = obs.X; s.StartY = obs.Y; s.StartZ = obs.Z;
            // At this point nothing has been walked, so these stops end the search directly
            // instead of starting a return.
            if (obs.Night && !Spec.AllowNight) { End(FindStop.Night); return Finished(); }
            if (obs.BadWeather || obs.Freezing) { End(FindStop.Weather); return Finished(); }
            if (obs.Health < Spec.MinimumHealth) { End(FindStop.LowHealth); return Finished(); }
            if (obs.Danger) { End(FindStop.Danger); return Finished(); }
            s.Stage = FindStage.Travel; Status = FindStatus.Travelling;
            // Travel starts in the same tick with dt 0, so no danger hold time is added yet.
            return StepTravel(obs, 0f);
        }

        private ObservedPlace BestKnown(FindLocationObservation obs)
        {
            ObservedPlaceBook book = obs.Book; if (book == null) return null;
            ObservedPlace pick = null; double best = double.NegativeInfinity;
            foreach (ObservedPlace p in book.Places)
            {
                if (p.Kind != Spec.PlaceKind || p.Condition == ObservedPlaceCondition.Gone ||
                    !DungeonRules.NameMatchesAny(Spec.Location, Spec.Aliases, p.Detail)) continue;
                // Example: confidence 50 seen by an NPC 300 m from base scores 50+20-3 = 67,
                // beating confidence 60 given by the player 100 m away, which scores 59.
                double sc = p.Confidence
                    + (p.Source == ObservedPlaceSource.ObservedByNpc ? 20 : 0)
                    - Distance(p.X, p.Z, Spec.BaseX, Spec.BaseZ) * 0.01;
                if (p.Condition == ObservedPlaceCondition.Depleted) sc -= 5;
                // Equal scores go to the lower place Id, so the choice does not depend on book
                // order.
                if (sc > best || (sc == best && pick != null && p.Id < pick.Id)) { pick = p; best = sc; }
            }
            return pick;
        }

        private FindLocationDecision FoundDecision(ObservedPlace place, FindStop how)
        {
            // Stop is set directly here, overriding any earlier reason.
            s.Stage = FindStage.Found; s.Stop = how;
            s.FoundPlaceId = place.Id; s.FoundX = place.X; s.FoundY = place.Y; s.FoundZ = place.Z;
            s.FoundGivenByPlayer = place.Source == ObservedPlaceSource.GivenByPlayer;
            s.HaveTarget = false; Status = FindStatus.Found;
            return new FindLocationDecision { Kind = FindDecisionKind.Found, Status = FindStatus.Found, Stop = how,
                PlaceId = place.Id, FoundX = place.X, FoundY = place.Y, FoundZ = place.Z,
                FoundGivenByPlayer = s.FoundGivenByPlayer };
        }

        private bool CheckBook(FindLocationObservation obs, out ObservedPlace place)
        {
            place = null;
            ObservedPlaceBook book = obs.Book; if (book == null) return false;
            // The book is rescanned when its version changes or at least one simulated second has
            // passed since the last scan.
            if (book.MaterialVersion == lastBookVersion && s.Elapsed - lastBookCheck < BookCheckInterval) return false;
            lastBookVersion = book.MaterialVersion; lastBookCheck = s.Elapsed;
            place = BestKnown(obs);
            return place != null;
        }

        // ------------------------------------------------------------------ TRAVEL

        private FindLocationDecision StepTravel(FindLocationObservation obs, float dt)
        {
            ObservedPlace known;
            // A book match is checked first, so a place reported while travelling wins over every
            // budget or safety stop below.
            if (CheckBook(obs, out known) && known != null) return FoundDecision(known, FindStop.Found);
            if (obs.Health < Spec.MinimumHealth) return BeginReturn(FindStop.LowHealth, FindAsk.None, obs);
            if (obs.Night && !Spec.AllowNight) return BeginReturn(FindStop.Night, FindAsk.None, obs);
            if (obs.BadWeather || obs.Freezing) return BeginReturn(FindStop.Weather, FindAsk.None, obs);
            // Danger or combat pauses in place; only more than 20 s of continuous danger, counted
            // in simulated dt, turns into a return.
            if (obs.Danger || obs.InCombat)
            {
                dangerHold += dt;
                if (dangerHold > DangerAbortSeconds) return BeginReturn(FindStop.Danger, FindAsk.None, obs);
                return HoldDecision(FindStatus.Paused);
            }
            dangerHold = 0f;
            if (s.Elapsed > Spec.MaxSeconds) return BeginReturn(FindStop.TimeBudget, FindAsk.None, obs);
            if (s.PathMeters > Spec.MaxPathMeters) return BeginReturn(FindStop.PathBudget, FindAsk.None, obs);
            // Example: after 3 dwells up to 27 targets may be planned, and blocked or skipped
            // plans count as attempts too.
            if (s.Dwells >= Spec.MaxDwells || s.Attempts >= 24 + s.Dwells) return BeginReturn(FindStop.AttemptBudget, FindAsk.None, obs);
            if (obs.ObserverPasses != lastPasses)
            {
                // Runs only when the observer pass count changes, so the current cell is judged
                // once per pass.
                if (lastPasses >= 0) MarkPassed(obs);
                lastPasses = obs.ObserverPasses;
            }
            if (obs.PathBlocked && s.HaveTarget)
            {
                // The blocked target is never retried; BlockedStreak is reset only when a dwell
                // completes, so four blocks in a row without a dwell end the travel with a request
                // to be led.
                Skip(s.TargetCell, FindSkip.Blocked); s.HaveTarget = false; s.BlockedStreak++; navReset = true;
                if (s.BlockedStreak >= 4) return BeginReturn(FindStop.PathBlocked, FindAsk.LeadMe, obs);
            }
            if (!s.HaveTarget)
            {
                long key; float tx, tz; FindStop none;
                if (!PlanNext(obs, out key, out tx, out tz, out none))
                {
                    // Maps the planning failure to a question: FarTravelOff asks for far travel,
                    // NoCandidates asks where the place is, Unloaded and NothingFound ask to be
                    // led, and others ask nothing.
                    FindAsk ask = none == FindStop.FarTravelOff ? FindAsk.FarTravel
                        : none == FindStop.NoCandidates ? FindAsk.WhereIs
                        : (none == FindStop.Unloaded || none == FindStop.NothingFound) ? FindAsk.LeadMe : FindAsk.None;
                    return BeginReturn(none, ask, obs);
                }
                s.HaveTarget = true; s.TargetCell = key; s.TargetX = tx; s.TargetZ = tz; s.Attempts++;
            }
            // Dwell begins within 8 m, although the walk itself stops at 3 m, so arrival does not
            // depend on reaching the exact centre.
            if (Distance(obs.X, obs.Z, s.TargetX, s.TargetZ) <= ReachMeters)
            {
                // The pass count at arrival is the baseline StepDwell compares against to know
                // whether the observer scanned the spot.
                s.Stage = FindStage.Dwell; s.DwellElapsed = 0; dwellStartPasses = obs.ObserverPasses;
                Status = FindStatus.Looking;
                return new FindLocationDecision { Kind = FindDecisionKind.Dwell, Status = FindStatus.Looking };
            }
            return WalkTo(obs, s.TargetX, s.TargetZ, FindStatus.Travelling, TargetStopMetres);
        }

        private FindLocationDecision WalkTo(FindLocationObservation obs, float x, float z, FindStatus status, float stop)
        {
            // A pending navigation reset is handed out in exactly one decision and then cleared.
            bool reset = navReset; navReset = false; Status = status;
            float d = Distance(obs.X, obs.Z, x, z);
            return new FindLocationDecision { Kind = FindDecisionKind.Walk, X = x, Z = z, StopDistance = stop,
                Run = !obs.Night && obs.Stamina > 0.4f, Far = obs.LongTravel && d > 80f, ResetNav = reset, Status = status };
        }

        // A cell whose centre the observer passes close to counts as searched.
        private void MarkPassed(FindLocationObservation obs)
        {
            // Only the cell under the current position is considered, not cells crossed between
            // ticks.
            long key = CellOf(obs.X, obs.Z);
            if (searched.Contains(key) || skipped.ContainsKey(key)) return;
            float cx, cz; CenterOf(key, out cx, out cz);
            if (Distance(obs.X, obs.Z, cx, cz) <= PassedMeters) Search(key);
        }

        /// <summary>
        /// At the cap new cells are dropped, so the search can revisit cells it cannot record.
        /// </summary>
        private void Search(long key) { if (searched.Count >= SearchedMax) return; searched.Add(key); }
        /// <summary>
        /// At the cap even an existing key keeps its old reason.
        /// </summary>
        private void Skip(long key, FindSkip why) { if (skipped.Count >= SkippedMax) return; skipped[key] = (byte)why; }

        private FindLocationDecision StepDwell(FindLocationObservation obs, float dt)
        {
            ObservedPlace known;
            if (CheckBook(obs, out known) && known != null) return FoundDecision(known, FindStop.Found);
            // Dwell does not check health, night or budgets; those are checked on the next travel
            // tick.
            if (obs.Danger || obs.InCombat)
            {
                dangerHold += dt;
                if (dangerHold > DangerAbortSeconds) return BeginReturn(FindStop.Danger, FindAsk.None, obs);
                return HoldDecision(FindStatus.Paused);
            }
            dangerHold = 0f;
            s.DwellElapsed += dt;
            bool passed = obs.ObserverPasses > dwellStartPasses;
            // The spot counts as searched after a new observer pass and at least 1 s; without a
            // pass it is skipped as Unloaded after 6 s.
            if ((passed && s.DwellElapsed >= DwellMinSeconds) || s.DwellElapsed >= DwellMaxSeconds)
            {
                if (passed) Search(s.TargetCell); else Skip(s.TargetCell, FindSkip.Unloaded);
                s.Dwells++; s.BlockedStreak = 0; s.HaveTarget = false;
                s.Stage = FindStage.Travel; Status = FindStatus.Travelling;
                // This tick only holds; the next Step plans the following target.
                return HoldDecision(FindStatus.Travelling);
            }
            return new FindLocationDecision { Kind = FindDecisionKind.Dwell, Status = FindStatus.Looking };
        }

        // ------------------------------------------------------------------ RETURN

        private FindLocationDecision BeginReturn(FindStop stop, FindAsk ask, FindLocationObservation obs)
        {
            if (Terminal) return Finished();
            // Once returning, later return requests keep the first stop reason and question.
            if (s.Stage == FindStage.Return) return StepReturn(obs, 0f);
            s.Stop = stop; s.Ask = ask; s.HaveTarget = false;
            s.Stage = FindStage.Return; Status = FindStatus.Returning; navReset = true;
            // Within 9 m of base the return is finished immediately, with no walk decision.
            if (Distance(obs.X, obs.Z, Spec.BaseX, Spec.BaseZ) <= ReturnArriveMetres) return FinishReturn();
            return StepReturn(obs, 0f);
        }

        private FindLocationDecision StepReturn(FindLocationObservation obs, float dt)
        {
            if (Distance(obs.X, obs.Z, Spec.BaseX, Spec.BaseZ) <= ReturnArriveMetres) return FinishReturn();
            // Past MaxSeconds plus 420 s the return aborts; Stop keeps the reason the return began
            // with.
            if (s.Elapsed > Spec.MaxSeconds + ReturnGraceSeconds) { s.Stage = FindStage.Aborted; return Finished(); }
            if (obs.Danger || obs.InCombat) return HoldDecision(FindStatus.Returning);
            // The streak continues from travel: a travel that ended after 4 blocks aborts the
            // return on the 5th blocked tick, when the streak reaches 9.
            if (obs.PathBlocked) { s.BlockedStreak++; navReset = true; if (s.BlockedStreak > 8) { s.Stage = FindStage.Aborted; return Finished(); } }
            return WalkTo(obs, Spec.BaseX, Spec.BaseZ, FindStatus.Returning, TargetStopMetres);
        }

        private FindLocationDecision FinishReturn()
        {
            // A return that started without a reason is reported as NothingFound.
            FindStop stop = s.Stop == FindStop.None ? FindStop.NothingFound : s.Stop;
            Complete(stop, s.Ask);
            return Finished();
        }

        // ------------------------------------------------------------------ plan

        private struct Candidate { public long Key; public float X, Z; public double Score; }

        // Priorities: biome mask match, then hint distances, then nearness. Ties go to the lower key.
        private bool PlanNext(FindLocationObservation obs, out long key, out float x, out float z, out FindStop none)
        {
            key = 0; x = z = 0f; none = FindStop.NothingFound;
            float R = Spec.EffectiveRadius, cell = Spec.CellMeters;
            // Example: radius 500 m with 40 m cells gives half = ceil(12.5) = 13 and a 27 by 27
            // grid.
            int half = (int)Math.Ceiling(R / cell); if (half > MaxRing) half = MaxRing;
            int side = 2 * half + 1;

            // Without a map only the companion's own notes and searched cells count as known, and
            // no map biome is read.
            IFindKnownMap map = obs.Map; KnownBiomeView view = map != null ? new KnownBiomeView(map, obs.Biomes) : null;
            bool[,] known = new bool[side, side]; uint[,] biome = new uint[side, side];
            bool[,] outside = new bool[side, side]; bool[,] checkedHere = new bool[side, side];
            bool mask = Spec.BiomeMask != 0;
            // These counters are rebuilt on every plan and drive the public counts and
            // CoveragePercent.
            plannedClassA = plannedClassB = remainingCandidates = 0;

            for (int i = -half; i <= half; i++)
            {
                for (int j = -half; j <= half; j++)
                {
                    float wx = Spec.BaseX + i * cell, wz = Spec.BaseZ + j * cell;
                    if (Distance(wx, wz, Spec.BaseX, Spec.BaseZ) > R) { outside[i + half, j + half] = true; continue; }
                    long key2 = Pack(i, j);
                    checkedHere[i + half, j + half] = searched.Contains(key2) || skipped.ContainsKey(key2);
                    uint own; bool hasOwn = ownBiomes.TryGetValue(key2, out own);
                    // A searched cell counts as known even without a biome, so it can still act as
                    // a known neighbour.
                    bool kn = hasOwn || (view != null && map.IsKnown(wx, wz)) || searched.Contains(key2);
                    known[i + half, j + half] = kn;
                    if (hasOwn) biome[i + half, j + half] = own;
                    else if (kn && mask && view != null) biome[i + half, j + half] = view.BiomeAt(wx, wz);
                }
            }

            // The first pass fills the grids so the second pass can look at neighbours in any
            // direction.
            Candidate best = default(Candidate); bool have = false;
            int notLoaded = 0, overBudget = 0, dangerous = 0;
            for (int i = -half; i <= half; i++)
            {
                for (int j = -half; j <= half; j++)
                {
                    if (outside[i + half, j + half] || checkedHere[i + half, j + half]) continue;
                    float cx = Spec.BaseX + i * cell, cz = Spec.BaseZ + j * cell;
                    long key2 = Pack(i, j);
                    bool kn = known[i + half, j + half]; uint bm = biome[i + half, j + half];
                    double score;
                    if (mask)
                    {
                        bool matches = bm != 0 && (bm & Spec.BiomeMask) != 0;
                        // Such a cell is dropped without being counted as a remaining candidate.
                        if (kn && bm != 0 && !matches) continue; // known biome outside the mask
                        if (kn && matches) { score = 100; plannedClassA++; }
                        else if (!kn && NeighbourMatches(known, biome, i + half, j + half, side)) { score = 70; plannedClassB++; }
                        else score = 30;
                    }
                    else score = 40;
                    // Candidates are counted before the budget, load and danger filters, so
                    // remainingCandidates includes cells that cannot be reached right now.
                    remainingCandidates++;
                    score += HintScore(cx, cz);
                    float dPlayer = Distance(obs.X, obs.Z, cx, cz);
                    float dBase = Distance(cx, cz, Spec.BaseX, Spec.BaseZ);
                    // Example: 1000 m walked, 200 m to the cell and 300 m from it to base give
                    // 1000 + 500*1.3 = 1650, which is over a 1500 m budget.
                    if (s.PathMeters + (dPlayer + dBase) * TripBuffer > Spec.MaxPathMeters) { overBudget++; continue; }
                    // Without long travel, a cell that the Loaded callback reports as not loaded
                    // is set aside.
                    if (!obs.LongTravel && obs.Loaded != null && !obs.Loaded(cx, cz)) { notLoaded++; continue; }
                    if (DangerNear(obs, cx, cz)) { dangerous++; continue; }
                    // Example: a class-A cell 100 m from the player, 120 m from base, at ring
                    // offsets (2,1) scores 100 - 5 - 2 - 1.5 = 91.5, before the hint score.
                    score -= dPlayer * ScoreDistanceWeight + dBase * ScoreBaseWeight
                             + (Math.Abs(i) + Math.Abs(j)) * ScoreRingWeight;
                    if (!have || score > best.Score || (score == best.Score && key2 < best.Key))
                    { best = new Candidate { Key = key2, X = cx, Z = cz, Score = score }; have = true; }
                }
            }
            if (have) { key = best.Key; x = best.X; z = best.Z; return true; }
            // With no candidates left, the reason is NothingFound if anything was searched and
            // NoCandidates otherwise; Unloaded applies only when being unloaded was the sole
            // reason cells were set aside, and the budget reason takes priority over danger.
            none = remainingCandidates == 0 ? (searched.Count > 0 ? FindStop.NothingFound : FindStop.NoCandidates)
                 : notLoaded > 0 && dangerous == 0 && overBudget == 0 ? FindStop.Unloaded
                 : overBudget > 0 ? FindStop.PathBudget
                 : dangerous > 0 ? FindStop.Danger : FindStop.NothingFound;
            // When the radius could still grow up to MaxRadius, an empty search asks for far
            // travel instead.
            if (none == FindStop.NothingFound && Spec.EffectiveRadius < Spec.MaxRadius) none = FindStop.FarTravelOff;
            return false;
        }

        private static bool NeighbourMatches(bool[,] known, uint[,] biome, int i, int j, int side)
        {
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                {
                    if (a == 0 && b == 0) continue;
                    int ni = i + a, nj = j + b;
                    if (ni < 0 || nj < 0 || ni >= side || nj >= side) continue;
                    // Any of the eight neighbours with a known, nonzero biome qualifies, whether
                    // or not that biome is in the mask.
                    if (known[ni, nj] && biome[ni, nj] != 0) return true;
                }
            return false;
        }

        private double HintScore(float cx, float cz)
        {
            if (Spec.MaxCenterDistance <= 0 && Spec.MinCenterDistance <= 0) return 0;
            // Distance is measured from the world origin, not from the base point.
            float d = (float)Math.Sqrt((double)cx * cx + (double)cz * cz);
            float lo = Spec.MinCenterDistance, hi = Spec.MaxCenterDistance > 0 ? Spec.MaxCenterDistance : float.MaxValue;
            if (d >= lo && d <= hi) return 30;
            float off = d < lo ? lo - d : d - hi;
            // Example: with hints of 1000 to 3000 m, a cell at 3150 m gets 0 and one at 3300 m
            // gets -40; a cell inside the range gets +30.
            return off > 200f ? -40 : 0;
        }

        private bool DangerNear(FindLocationObservation obs, float cx, float cz)
        {
            ObservedPlaceBook book = obs.Book; if (book == null) return false;
            nearBuffer.Clear(); book.CollectNear(cx, cz, DangerPlaceMetres, nearBuffer);
            foreach (ObservedPlace p in nearBuffer)
            {
                if (p.Kind != ObservedPlaceKind.Danger) continue;
                if (p.Condition != ObservedPlaceCondition.Present) continue;
                // Only present, current danger places within 30 m block a cell; boss altars are
                // excluded.
                if (ObservedPlaceRules.Assess(p, obs.NowTicks) != ObservedPlaceFreshness.Current) continue;
                if (string.Equals(p.Detail, BossAltarDetail, StringComparison.Ordinal)) continue;
                return true;
            }
            return false;
        }

        private static float Distance(float ax, float az, float bx, float bz)
        {
            // The difference is computed in double before the square root, then narrowed back to
            // float.
            double dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public bool SafeToLeave
        {
            // Every stage except Dwell counts as safe to leave.
            get { return Terminal || s.Stage == FindStage.Idle || s.Stage == FindStage.Recall || s.Stage == FindStage.Travel || s.Stage == FindStage.Return; }
        }

        /// <summary>
        /// Records the given reason through End, so a search that has already ended keeps its
        /// outcome.
        /// </summary>
        public void Cancel(FindStop stop = FindStop.Cancelled) { if (!Terminal) End(stop); }
    }
}
