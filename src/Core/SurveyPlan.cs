/*
 * Holds one survey run's mutable state and its state machine. Create validates the bounds, sets
 * the path and time budgets and fills the waypoints from SurveyGeometry. TrySelectNext picks and
 * probes the next pending waypoint, ObserveArrival or the Mark methods settle it, and AddTravel,
 * Tick and AddRisk accumulate spending. Status moves from Outbound to Returning through
 * BeginReturn, may pass through Suspended or Blocked, and ends as Done in ObserveReturnArrival.
 * Current is reset to -1 whenever its waypoint is settled or the run leaves Outbound.
 */
using System;
using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core {
    public sealed class SurveyPlan {
        /// <summary>
        /// Create checks these bounds, and the codec's Validate repeats the same numbers as
        /// literals.
        /// </summary>
        public const float MinimumRadius = 16f, MaximumRadius = 128f, DefaultRadius = 48f;
        public const int MinimumWaypoints = 3, MaximumWaypoints = 24, MaximumProbesPerSelection = 3;
        public const float MinimumView = 8f, MaximumView = 28f;
        /// <summary>
        /// These are horizontal tolerances. ArrivalMeters applies to reaching a waypoint and
        /// ReturnArrivalMeters to reaching home. OwnerRangeMeters is the distance beyond which a
        /// pending waypoint is skipped when the owner's position is known.
        /// </summary>
        public const float ArrivalMeters = 2.5f, ReturnArrivalMeters = 3f, OwnerRangeMeters = 66f;
        /// <summary>
        /// This multiplier applies to the straight-line out-and-home estimate in TrySelectNext's
        /// budget check.
        /// </summary>
        public const float DetourFactor = 1.3f;
        public const int MaximumBlockedStreak = 3, MaximumReturnAttempts = 3, DefaultMaximumRisk = 3;
        public const int MaximumReason = 256, MaximumReport = 900, MaximumFindings = 200;
        public const float MinimumPathMeters = 60f, MaximumPathMeters = 2000f;
        public const float MinimumSeconds = 60f, MaximumSeconds = 2400f;
        public const float MaximumReturnSeconds = 600f;

        public string Id = ""; public string CompanionId = ""; public long WorldUid, Commander;
        public float AnchorX, AnchorY, AnchorZ, Radius, ViewRadius;
        public float MaxPathMeters, MaxSeconds;
        public int MaxRisk = DefaultMaximumRisk;
        public SurveyStatus Status = SurveyStatus.Outbound; public SurveyStop Stop = SurveyStop.None;
        public float Elapsed, ReturnElapsed, ReturnLimit, PathMeters, ReturnMeters;
        /// <summary>
        /// Current is -1 when no waypoint is being walked to. Otherwise it indexes Waypoints, and
        /// the codec requires that entry to be Pending while the run is Outbound.
        /// </summary>
        public int Risk, SuspendCount, BlockedStreak, ReturnAttempts, Current = -1;
        /// <summary>
        /// WasReturning records whether a suspension interrupted a return, so ResumeByCommand does
        /// not restart outbound travel after it.
        /// </summary>
        public bool WasReturning;
        public long StartWorldTicks, EndWorldTicks;
        public int FoundNew, FoundSeen, FoundDangers;
        public string Reason = "", ReportText = "";
        public string MemoryDescription = ""; public string FindingsLine = "";
        /// <summary>
        /// OutcomeVerifiedUtcTicks is nonzero once an outcome is verified. Together with
        /// MemoryRecorded it drives HasPendingMemory.
        /// </summary>
        public long OutcomeVerifiedUtcTicks; public bool MemoryRecorded;
        public readonly List<SurveyWaypoint> Waypoints = new List<SurveyWaypoint>();

        public bool HasPendingMemory { get { return OutcomeVerifiedUtcTicks > 0L && !MemoryRecorded; } }
        public bool IsTerminal { get { return Status == SurveyStatus.Done; } }
        public bool IsActive { get { return Status != SurveyStatus.Done; } }
        public int Count(SurveyWaypointState state) { int c = 0; foreach (var w in Waypoints) if (w.State == state) c++; return c; }
        public int Visited { get { return Count(SurveyWaypointState.Visited); } }
        public int Skipped { get { return Count(SurveyWaypointState.Skipped); } }
        public int Pending { get { return Count(SurveyWaypointState.Pending); } }
        public int SkippedFor(SurveySkip reason) { int c = 0; foreach (var w in Waypoints) if (w.State == SurveyWaypointState.Skipped && w.Skip == reason) c++; return c; }

        /// <summary>
        /// Radius 48 gives a 576 m path budget, and DefaultTimeBudget(576) = 576/1.2 + 60 = 540 s.
        /// </summary>
        public static float DefaultPathBudget(float radius) { return Clamp(radius * 12f, 120f, 1600f); }
        public static float DefaultTimeBudget(float pathMeters) { return Clamp(pathMeters / 1.2f + 60f, 120f, 1800f); }
        /// <summary>
        /// The return time allowance is the distance plus 60 s, at least 90 and at most 420; a 100
        /// m trip home gets 160 s.
        /// </summary>
        public static float ReturnBudget(float distance) { return Clamp(distance + 60f, 90f, 420f); }
        private static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
        public static bool TryParseRadius(string text, out float radius) { return SurveyPhraseParser.TryParseRadius(text, out radius); }

        public static SurveyPlan Create(float x, float y, float z, float radius, int maxWaypoints, float viewRadius,
            long world, long commander, string companionId, long startWorldTicks) {
            // Any out-of-range bound, non-finite coordinate, zero world or commander, invalid
            // companion id or negative tick count throws instead of producing a partial plan.
            if (!BuildingPlan.FinitePosition(x, y, z) || !BuildingPlan.Finite(radius) || radius < MinimumRadius || radius > MaximumRadius || maxWaypoints < MinimumWaypoints || maxWaypoints > MaximumWaypoints || !BuildingPlan.Finite(viewRadius) || viewRadius < MinimumView || viewRadius > MaximumView || world == 0L || commander == 0L || !BuildingPlan.ValidId(companionId) || startWorldTicks < 0L) throw new ArgumentException("Unsupported survey bounds");
            var plan = new SurveyPlan { Id = Guid.NewGuid().ToString("N"), CompanionId = companionId, WorldUid = world, Commander = commander, AnchorX = x, AnchorY = y, AnchorZ = z, Radius = radius, ViewRadius = viewRadius, Status = SurveyStatus.Outbound, StartWorldTicks = startWorldTicks, MaxPathMeters = DefaultPathBudget(radius) };
            plan.MaxSeconds = DefaultTimeBudget(plan.MaxPathMeters);
            plan.Waypoints.AddRange(SurveyGeometry.Generate(x, y, z, radius, viewRadius, maxWaypoints));
            return plan;
        }
        /// <summary>
        /// Sums the horizontal legs from the anchor through every waypoint in list order, without a
        /// closing leg back to the anchor.
        /// </summary>
        public float PlannedPathMeters() { float t = 0f, px = AnchorX, pz = AnchorZ; foreach (var w in Waypoints) { t += Distance(px, pz, w.X, w.Z); px = w.X; pz = w.Z; } return t; }
        public static float Distance(float ax, float az, float bx, float bz) { float dx = ax - bx, dz = az - bz; return (float)Math.Sqrt(dx * dx + dz * dz); }

        /// <summary>
        /// A current waypoint that is still Pending is returned unchanged. Otherwise pending
        /// waypoints are scanned in list order. Owner-range and budget skips cost nothing, but at
        /// most three terrain probes run per call. Reaching a fourth pending candidate after three
        /// probes returns Deferred, so the remaining waypoints wait for the next call.
        /// </summary>
        public SurveySelection TrySelectNext(ISurveyTerrain terrain, float fromX, float fromY, float fromZ,
            bool ownerKnown, float ownerX, float ownerZ, float returnX, float returnZ, out SurveyWaypoint waypoint) {
            waypoint = null;
            if (terrain == null) throw new ArgumentNullException("terrain");
            if (Status != SurveyStatus.Outbound) return SurveySelection.NotOutbound;
            if (Current >= 0 && Current < Waypoints.Count && Waypoints[Current].State == SurveyWaypointState.Pending) { waypoint = Waypoints[Current]; return SurveySelection.Selected; }
            Current = -1; int probed = 0;
            for (int i = 0; i < Waypoints.Count; i++) {
                var candidate = Waypoints[i];
                if (candidate.State != SurveyWaypointState.Pending) continue;
                if (probed >= MaximumProbesPerSelection) return SurveySelection.Deferred;
                if (ownerKnown && Distance(candidate.X, candidate.Z, ownerX, ownerZ) > OwnerRangeMeters) { Skip(candidate, SurveySkip.OwnerRange); continue; }
                float toWaypoint = Distance(fromX, fromZ, candidate.X, candidate.Z);
                float toReturn = Distance(candidate.X, candidate.Z, returnX, returnZ);
                // Example: PathMeters 400, 30 m to the waypoint and 50 m from it to the return
                // point give 400 + 80 × 1.3 = 504, which is allowed under a 576 m budget. A budget
                // skip is permanent for that waypoint.
                if (PathMeters + (toWaypoint + toReturn) * DetourFactor > MaxPathMeters) { Skip(candidate, SurveySkip.Budget); continue; }
                probed++;
                // A probe failure skips the waypoint with the first failing reason, in this order:
                // unloaded or non-finite ground, interior, water, steep, biome, no path.
                var probe = terrain.Probe(fromX, fromY, fromZ, candidate.X, candidate.Z);
                if (!probe.Loaded || !BuildingPlan.Finite(probe.GroundY)) { Skip(candidate, SurveySkip.Unloaded); continue; }
                if (probe.Interior) { Skip(candidate, SurveySkip.Interior); continue; }
                if (!probe.Dry) { Skip(candidate, SurveySkip.Water); continue; }
                if (probe.Steep) { Skip(candidate, SurveySkip.Steep); continue; }
                if (!probe.BiomeAllowed) { Skip(candidate, SurveySkip.Biome); continue; }
                if (!probe.PathAvailable) { Skip(candidate, SurveySkip.NoPath); continue; }
                candidate.Y = probe.GroundY; Current = i; waypoint = candidate;
                return SurveySelection.Selected;
            }
            // Returns Deferred if any waypoint is still Pending, otherwise Exhausted.
            bool anyPending = false;
            foreach (var w in Waypoints) if (w.State == SurveyWaypointState.Pending) { anyPending = true; break; }
            return anyPending ? SurveySelection.Deferred : SurveySelection.Exhausted;
        }

        private static void Skip(SurveyWaypoint w, SurveySkip reason) { w.State = SurveyWaypointState.Skipped; w.Skip = reason; }
        /// <summary>
        /// An arrival counts only while Outbound, on dry ground, within 2.5 m horizontally of the
        /// current pending waypoint. Success marks it Visited and clears the blocked streak, which
        /// only arrivals reset.
        /// </summary>
        public bool ObserveArrival(float x, float y, float z, bool onDryGround) {
            if (Status != SurveyStatus.Outbound || !onDryGround || !BuildingPlan.FinitePosition(x, y, z) || Current < 0 || Current >= Waypoints.Count) return false;
            var wp = Waypoints[Current];
            if (wp.State != SurveyWaypointState.Pending || Distance(x, z, wp.X, wp.Z) > ArrivalMeters) return false;
            wp.State = SurveyWaypointState.Visited; Current = -1; BlockedStreak = 0; return true;
        }
        /// <summary>
        /// Skips the current waypoint as PathBlocked. Returns true once three blocks happen with no
        /// arrival in between: three blocks in a row return false, false, then true.
        /// </summary>
        public bool MarkCurrentBlocked() {
            if (Status != SurveyStatus.Outbound || Current < 0 || Current >= Waypoints.Count) return false;
            var wp = Waypoints[Current];
            if (wp.State == SurveyWaypointState.Pending) Skip(wp, SurveySkip.PathBlocked);
            Current = -1; BlockedStreak++;
            return BlockedStreak >= MaximumBlockedStreak;
        }
        /// <summary>
        /// Skips the current waypoint as NotObserved without touching BlockedStreak. Returns false
        /// when the run is not Outbound or no waypoint is current.
        /// </summary>
        public bool MarkCurrentUnobserved() {
            if (Status != SurveyStatus.Outbound || Current < 0 || Current >= Waypoints.Count) return false;
            var wp = Waypoints[Current];
            if (wp.State == SurveyWaypointState.Pending) Skip(wp, SurveySkip.NotObserved);
            Current = -1; return true;
        }

        public bool IsAtCurrent(float x, float z) { return Current >= 0 && Current < Waypoints.Count && BuildingPlan.Finite(x) && BuildingPlan.Finite(z) && Distance(x, z, Waypoints[Current].X, Waypoints[Current].Z) <= ArrivalMeters; }
        /// <summary>
        /// Only finite steps in (0, 6] meters are accepted, so a single large jump is dropped
        /// rather than counted. Totals are capped at 4000 and 6000 m, the ranges the codec accepts.
        /// Travel while Suspended, Blocked or Done is ignored.
        /// </summary>
        public void AddTravel(float meters) {
            if (!BuildingPlan.Finite(meters) || meters <= 0f || meters > 6f) return;
            if (Status == SurveyStatus.Outbound) PathMeters = Math.Min(4000f, PathMeters + meters);
            else if (Status == SurveyStatus.Returning) ReturnMeters = Math.Min(6000f, ReturnMeters + meters);
        }
        /// <summary>
        /// Risk saturates at 1000, and the long arithmetic keeps a huge points value from
        /// overflowing the sum.
        /// </summary>
        public void AddRisk(int points = 1) { if (points > 0) Risk = (int)Math.Min(1000L, (long)Risk + points); }
        /// <summary>
        /// Only finite ticks in (0, 1] seconds count. Elapsed stops at MaxSeconds + 1 and
        /// ReturnElapsed at ReturnLimit + 1, so each can still exceed its limit while staying
        /// inside the codec's +1.01 tolerance.
        /// </summary>
        public void Tick(float dt) {
            if (!BuildingPlan.Finite(dt) || dt <= 0f || dt > 1f) return;
            if (Status == SurveyStatus.Outbound) Elapsed = Math.Min(MaxSeconds + 1f, Elapsed + dt);
            else if (Status == SurveyStatus.Returning) ReturnElapsed = Math.Min(ReturnLimit + 1f, ReturnElapsed + dt);
        }
        public bool ReturnTimedOut { get { return Status == SurveyStatus.Returning && ReturnElapsed > ReturnLimit; } }

        /// <summary>
        /// The first stop reason sticks: later calls leave Stop alone, and a None reason becomes
        /// Completed. Each call restarts the return clock with a fresh limit; distanceHome 100
        /// gives 160 s, and an invalid or non-positive distance gives the 90 s floor. EndWorldTicks
        /// is set only once and never earlier than StartWorldTicks.
        /// </summary>
        public void BeginReturn(SurveyStop reason, string text, float distanceHome, long worldTicks) {
            if (Status == SurveyStatus.Done) return;
            if (Stop == SurveyStop.None) Stop = reason == SurveyStop.None ? SurveyStop.Completed : reason;
            Status = SurveyStatus.Returning; WasReturning = true; Current = -1; ReturnElapsed = 0f;
            ReturnLimit = ReturnBudget(BuildingPlan.Finite(distanceHome) && distanceHome > 0f ? distanceHome : 0f);
            Reason = Limit(text);
            if (EndWorldTicks == 0L && worldTicks > 0L) EndWorldTicks = Math.Max(worldTicks, StartWorldTicks);
        }
        /// <summary>
        /// Remembers whether the run was returning, counts the suspension and adds one risk point.
        /// A second Suspend while already suspended does nothing.
        /// </summary>
        public void Suspend(string text) {
            if (Status == SurveyStatus.Done || Status == SurveyStatus.Suspended) return;
            WasReturning = Status == SurveyStatus.Returning;
            Status = SurveyStatus.Suspended; Current = -1; SuspendCount++; AddRisk(1); Reason = Limit(text);
        }
        /// <summary>
        /// Always heads home after an interruption; Stop becomes Interrupted only if no stop was
        /// recorded yet.
        /// </summary>
        public bool ResumeAfterInterruption(float distanceHome, long worldTicks) {
            if (Status != SurveyStatus.Suspended) return false;
            BeginReturn(SurveyStop.Interrupted, CoreText.Text(SurveyPlanTexts.InterruptEnded), distanceHome, worldTicks);
            return true;
        }
        /// <summary>
        /// From Blocked, it retries the return up to three times and then refuses. From Suspended,
        /// outbound travel resumes only if the run was not returning, has no stop, is under its
        /// risk, time and path budgets, and still has pending waypoints; otherwise the run heads
        /// home.
        /// </summary>
        public bool ResumeByCommand(float distanceHome, long worldTicks) {
            if (Status == SurveyStatus.Blocked) {
                if (ReturnAttempts >= MaximumReturnAttempts) return false;
                ReturnAttempts++; BeginReturn(SurveyStop.PathBlocked, CoreText.Text(SurveyPlanTexts.RetryReturn), distanceHome, worldTicks); return true;
            }
            if (Status != SurveyStatus.Suspended) return false;
            if (!WasReturning && Stop == SurveyStop.None && Risk < MaxRisk && Elapsed < MaxSeconds && PathMeters < MaxPathMeters && Pending > 0) {
                Status = SurveyStatus.Outbound; Reason = CoreText.Text(SurveyPlanTexts.Continue); return true;
            }
            BeginReturn(SurveyStop.Interrupted, CoreText.Text(SurveyPlanTexts.ContinueReturn), distanceHome, worldTicks); return true;
        }
        /// <summary>
        /// Only an outbound run with no stop gets PathBlocked, so a blocked return keeps its
        /// existing stop reason.
        /// </summary>
        public void MarkBlocked(string text) {
            if (Status == SurveyStatus.Done) return;
            if (Status == SurveyStatus.Outbound && Stop == SurveyStop.None) Stop = SurveyStop.PathBlocked;
            Status = SurveyStatus.Blocked; Current = -1; Reason = Limit(text);
        }
        /// <summary>
        /// Done requires standing on dry ground within 3 m horizontally of the given target while
        /// Returning; Y is checked only for finiteness.
        /// </summary>
        public bool ObserveReturnArrival(float x, float y, float z, float targetX, float targetZ, bool onDryGround) {
            if (Status != SurveyStatus.Returning || !onDryGround || !BuildingPlan.FinitePosition(x, y, z) || !BuildingPlan.Finite(targetX) || !BuildingPlan.Finite(targetZ)) return false;
            if (Distance(x, z, targetX, targetZ) > ReturnArrivalMeters) return false;
            Status = SurveyStatus.Done; return true;
        }
        /// <summary>
        /// Null becomes empty, and longer text is cut to 256 UTF-16 chars, the length the codec
        /// accepts for Reason.
        /// </summary>
        internal static string Limit(string value) { value = value ?? ""; return value.Length <= MaximumReason ? value : value.Substring(0, MaximumReason); }
    }

    /// <summary>
    /// Each line pairs a key with Russian and English text. All must stay declared after the lines,
    /// because static field initializers run in textual order and any field declared after All
    /// would still be null when CoreText.Collect runs.
    /// </summary>
    public static class SurveyPlanTexts {
        public static readonly CoreLine InterruptEnded = new CoreLine("core.surveyplan.interruptended", "Прерывание закончилось; возвращаюсь с сохранённым прогрессом", "The interruption is over; I am returning with my progress saved");
        public static readonly CoreLine RetryReturn = new CoreLine("core.surveyplan.retryreturn", "Повторяю физическое возвращение", "Repeating the physical return");
        public static readonly CoreLine Continue = new CoreLine("core.surveyplan.continue", "Продолжаю осмотр по команде", "Continuing the survey on command");
        public static readonly CoreLine ContinueReturn = new CoreLine("core.surveyplan.continuereturn", "Продолжаю физическое возвращение: бюджет/риск не позволяют идти дальше", "Continuing the physical return: the budget or risk does not allow going further");
        public static readonly CoreLine[] All = CoreText.Collect(typeof(SurveyPlanTexts));
    }
}
