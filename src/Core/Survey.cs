/*
 * Decides, frame by frame, how a companion walks a survey around an anchor, and turns the outcome
 * into player text and a memory record. SurveyStepper.Step takes one SurveyFrame per call. It
 * measures travel, advances the plan's clock and asks SurveyRules.Evaluate whether walking may
 * continue. It then drives either the outbound walk (select a waypoint, move to it, dwell until a
 * place pass is seen) or the return to the commander, home or anchor. The stepper keeps its own
 * dwell and last-position state between calls, so one instance must get the frames of one plan in
 * order. SurveyText builds progress, status and report lines from the plan's counters, and
 * SurveyMemoryReceipt yields an event id and description only once the plan is done with a
 * verified outcome time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

// Survey — a bounded reconnaissance walk around an anchor.


namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Gate for recording a finished survey in memory: EventId and Description both refuse a plan
    /// that lacks a stop reason and a verified outcome time.
    /// </summary>
    public static class SurveyMemoryReceipt
    {
        /// <summary>
        /// True only when the plan is Done, has a real stop reason, and has a positive outcome time
        /// that BuildingMemoryReceipt.ValidTime accepts; a null plan gives false rather than
        /// throwing.
        /// </summary>
        public static bool HasEvidence(SurveyPlan plan)
        {
            return plan != null && plan.Status == SurveyStatus.Done &&
                   plan.Stop != SurveyStop.None &&
                   plan.OutcomeVerifiedUtcTicks > 0 &&
                   BuildingMemoryReceipt.ValidTime(plan.OutcomeVerifiedUtcTicks);
        }

        /// <summary>
        /// Builds the id from the plan id alone, so an id X always gives survey:X:done and the same
        /// finished survey maps to the same event.
        /// </summary>
        public static string EventId(SurveyPlan plan)
        {
            // Every identifying field must be usable and the evidence present; otherwise the
            // caller gets an ArgumentException instead of an id.
            if (plan == null || !BuildingPlan.ValidId(plan.Id) ||
                !BuildingPlan.ValidId(plan.CompanionId) || plan.WorldUid == 0 ||
                plan.Commander == 0 || !HasEvidence(plan))
                throw new ArgumentException("No physically verified survey receipt");
            return "survey:" + plan.Id + ":done";
        }

        public static string Description(SurveyPlan plan)
        {
            // Called only for its checks: it throws on the same conditions as EventId, and its
            // return value is discarded.
            EventId(plan);
            // The verified tick count is read as UTC and printed with the invariant sortable "u"
            // pattern, so the text does not depend on the player's culture.
            var text = SurveyText.MemoryLine(plan) +
                       " " + CoreText.Format(SurveyTexts.UtcCheck, new DateTime(plan.OutcomeVerifiedUtcTicks,
                           DateTimeKind.Utc).ToString("u", CultureInfo.InvariantCulture));
            // Capped at 384 characters; longer text is cut with no marker.
            return text.Length > 384 ? text.Substring(0, 384) : text;
        }
    }


    /// <summary>The survey's rules, held in one place.</summary>
    public static class SurveyRules
    {
        /// <summary>Stop below this health.</summary>
        public const float StopHealthFraction = 0.5f;

        /// <summary>Stop below this stamina.</summary>
        public const float StopStamina = 12f;

        /// <summary>Do not start below this health.</summary>
        public const float StartHealthFraction = 0.6f;

        /// <summary>Do not start below this stamina.</summary>
        public const float StartStamina = 20f;

        /// <summary>Past this from the commander the walk ends.</summary>
        public const float OwnerLostMeters = 68f;

        /// <summary>Inside this range a known home is the place to return to.</summary>
        public const float HomeReturnRangeMeters = 150f;

        /// <summary>How long a stopped companion gets to stand still and look, at
        /// most. A timeout counts as a miss like any other.</summary>
        public const float DwellTimeoutSeconds = 3.5f;

        /// <summary>Stop when motion has not changed toward the assigned point
        /// for this long.</summary>
        public const float StallGraceSeconds = 20f;

        /// <summary>How recent a threat must be to count.</summary>
        public const float ThreatMemorySeconds = 12f;

        /// <summary>The one rule every stop evaluation starts from. Returns
        /// SurveyStop.None while walking is allowed to continue.</summary>
        public static SurveyStop Evaluate(SurveyPlan plan, in SurveyVitals v)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // Non-finite vitals are rejected up front, as in CanStart; after that the first
            // failing rule wins, so the order of the checks sets which reason the player sees.
            if (!BuildingPlan.Finite(v.HealthFraction)
                || !BuildingPlan.Finite(v.Stamina)
                || !BuildingPlan.Finite(v.CarryWeight)
                || !BuildingPlan.Finite(v.MaxCarryWeight)
                || !BuildingPlan.Finite(v.OwnerDistance))
                return SurveyStop.InvalidState;

            // Danger first: it is the reason every other check exists.
            if (v.ThreatNearby) return SurveyStop.Threat;

            // Swimming is not a route.
            if (v.Swimming) return SurveyStop.Swimming;

            // Freezing ranks above health and stamina, so a cold and wounded companion reports
            // Freezing.
            if (v.Freezing) return SurveyStop.Freezing;

            // Strict less-than: health at exactly half of maximum still walks.
            if (v.HealthFraction < StopHealthFraction) return SurveyStop.LowHealth;
            if (v.Stamina < StopStamina) return SurveyStop.LowStamina;
            // A MaxCarryWeight of zero or less turns the weight check off rather than stopping
            // every walk.
            if (v.MaxCarryWeight > 0f && v.CarryWeight > v.MaxCarryWeight)
                return SurveyStop.Overweight;

            // An absent owner and an owner beyond 68 m share one reason; a distance of exactly 68
            // still passes.
            if (!v.OwnerPresent || v.OwnerDistance > OwnerLostMeters) return SurveyStop.OwnerLost;

            // Then the budgets — last among walking's stops, because a budget
            // end is the normal way to finish.
            if (plan.Elapsed >= plan.MaxSeconds) return SurveyStop.TimeBudget;
            // Each budget ends the walk on reaching its limit, not only on passing it, e.g.
            // Elapsed 300 against MaxSeconds 300 gives TimeBudget; time is checked before
            // distance, and distance before risk.
            if (plan.PathMeters >= plan.MaxPathMeters) return SurveyStop.DistanceBudget;
            if (plan.Risk >= plan.MaxRisk) return SurveyStop.RiskBudget;

            // None means walking may go on, and Step hands the frame to the outbound logic.
            return SurveyStop.None;
        }

        /// <summary>The stricter test for leaving at all.</summary>
        public static SurveyStop CanStart(in SurveyVitals v)
        {
            // Checked first: a NaN comparison is false both ways, so without this a
            // corrupt vital would fall through every rule below.
            if (!BuildingPlan.Finite(v.HealthFraction)
                || !BuildingPlan.Finite(v.Stamina)
                || !BuildingPlan.Finite(v.CarryWeight)
                || !BuildingPlan.Finite(v.MaxCarryWeight)
                || !BuildingPlan.Finite(v.OwnerDistance))
                return SurveyStop.InvalidState;
            // Same order as Evaluate, but with higher health and stamina floors and no budget
            // checks, since there is no plan to check.
            if (v.ThreatNearby) return SurveyStop.Threat;
            if (v.Swimming) return SurveyStop.Swimming;
            if (v.Freezing) return SurveyStop.Freezing;
            // Health 0.55 passes Evaluate's 0.5 floor but fails here at 0.6, so a walk never
            // starts right at its own stop line.
            if (v.HealthFraction < StartHealthFraction) return SurveyStop.LowHealth;
            if (v.Stamina < StartStamina) return SurveyStop.LowStamina;
            if (v.MaxCarryWeight > 0f && v.CarryWeight > v.MaxCarryWeight)
                return SurveyStop.Overweight;
            // Owner range at start is 66 m, 2 m inside OwnerLostMeters, so the owner gap must grow
            // by more than 2 m after starting before Evaluate reports OwnerLost.
            if (!v.OwnerPresent || v.OwnerDistance > 66f) return SurveyStop.OwnerLost;
            return SurveyStop.None;
        }

        /// <summary>Whether the companion should go back to its commander rather
        /// than to home or the anchor.</summary>
        public static bool ReturnToCommander(bool ownerPresent, float ownerDistance) =>
            ownerPresent && BuildingPlan.Finite(ownerDistance) &&
            ownerDistance <= 66f;

        /// <summary>
        /// Picks the return target in a fixed preference: the commander if within 66 m, else a
        /// known home within 150 m, else the survey anchor. With the owner absent, a home 120 m
        /// away gives Home and a home 200 m away gives Anchor.
        /// </summary>
        public static SurveyReturnKind ChooseReturn(bool ownerPresent, float ownerDistance,
            bool homeKnown, float homeDistance)
        {
            if (ReturnToCommander(ownerPresent, ownerDistance))
                return SurveyReturnKind.Commander;
            // A NaN home distance is treated like an unknown home and falls back to the anchor.
            return homeKnown && BuildingPlan.Finite(homeDistance) &&
                homeDistance <= HomeReturnRangeMeters
                    ? SurveyReturnKind.Home
                    : SurveyReturnKind.Anchor;
        }

        /// <summary>One stand-and-look, judged by what the placement side actually
        /// found rather than by a timer alone.</summary>
        public static SurveyDwell Dwell(int passesAtStart, int passesNow, float elapsedSeconds)
        {
            // A new place pass wins even after the timeout, so a late result still counts as
            // Observed.
            if (passesNow > passesAtStart) return SurveyDwell.Observed;
            // A NaN elapsed time ends the dwell at once; exactly 3.5 s still waits, and only more
            // than that times out.
            if (!BuildingPlan.Finite(elapsedSeconds) ||
                elapsedSeconds > DwellTimeoutSeconds)
                return SurveyDwell.TimedOut;
            return SurveyDwell.Wait;
        }

        /// <summary>True once no progress has been seen for the stall grace.</summary>
        public static bool IsStalled(float secondsSinceEvaluate) =>
            BuildingPlan.Finite(secondsSinceEvaluate) &&
            secondsSinceEvaluate >= StallGraceSeconds;

        /// <summary>
        /// A threat counts only if both tick values are non-negative, the gap from last sighting to
        /// now is at most 120000000 ticks, and the distance is at most 28 m; a NaN distance never
        /// counts.
        /// </summary>
        public static bool IsRecentThreat(long nowTicks, long lastObservedTicks,
            float distanceMeters) =>
            nowTicks >= 0 && lastObservedTicks >= 0 &&
            BuildingPlan.Finite(distanceMeters) &&
            nowTicks - lastObservedTicks <= 120000000L &&
            distanceMeters <= 28f;

        /// <summary>Danger stops the companion for its own sake.</summary>
        public static bool IsDangerStop(SurveyStop stop) =>
            stop == SurveyStop.Threat || stop == SurveyStop.LowHealth ||
            stop == SurveyStop.Freezing;
    }

    /// <summary>The survey walk: which point to head for, what to do at each, and
    /// when to stop — as one testable step.</summary>
    public sealed class SurveyStepper
    {
        private readonly ISurveyTerrain terrain;
        /// <summary>
        /// Set from the frame that requests a place pass until the frame that sees it answered,
        /// timed out, or left behind.
        /// </summary>
        private bool dwelling;
        /// <summary>
        /// False until the first accepted frame, so the first position is only recorded and adds no
        /// travel.
        /// </summary>
        private bool haveSample;
        /// <summary>
        /// Frame time when the current dwell began; later f.Time values are compared against it, so
        /// the dwell timer does not add up Dt.
        /// </summary>
        private float dwellStarted;
        /// <summary>
        /// Last horizontal position; only X and Z are kept, so travel ignores height.
        /// </summary>
        private float lastX;
        private float lastZ;
        /// <summary>
        /// Place pass count at dwell start; a higher count later means the placement side has
        /// looked.
        /// </summary>
        private int dwellPasses;

        public SurveyPlan Plan { get; }
        public bool Dwelling => dwelling;

        /// <summary>
        /// Both plan and terrain are required; the stepper works on this one plan for as long as it
        /// lives.
        /// </summary>
        public SurveyStepper(SurveyPlan plan, ISurveyTerrain terrain)
        {
            Plan = plan ?? throw new ArgumentNullException(nameof(plan));
            this.terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        }

        /// <summary>
        /// Returns what the caller should do this frame: move somewhere, request a place pass, or
        /// stop. By default the action holds the companion where it is and continues.
        /// </summary>
        public SurveyAction Step(in SurveyFrame f)
        {
            SurveyPlan plan = Plan;
            var a = new SurveyAction
            {
                Continue = true,
                DestX = f.X,
                DestY = f.Y,
                DestZ = f.Z,
                Status = SurveyText.Progress(plan),
            };

            // A frame whose Dt is not finite or not in (0, 1], whose position is not finite, or
            // whose plan is neither outbound nor returning is refused before any state changes: no
            // travel, no clock tick, Continue false.
            if (!BuildingPlan.Finite(f.Dt) || f.Dt <= 0f || f.Dt > 1f ||
                !BuildingPlan.FinitePosition(f.X, f.Y, f.Z) ||
                (plan.Status != SurveyStatus.Outbound &&
                 plan.Status != SurveyStatus.Returning))
            {
                a.Continue = false;
                return a;
            }

            // State before this frame, compared afterwards to set Changed.
            Snapshot before = Snap();

            // Distance before anything else this frame, so a frame's movement is
            // measured once whatever it turns out to mean.
            if (haveSample) plan.AddTravel(SurveyPlan.Distance(lastX, lastZ, f.X, f.Z));
            lastX = f.X;
            lastZ = f.Z;
            haveSample = true;
            // The clock advances before Evaluate, so the time budget already counts this frame's
            // Dt.
            plan.Tick(f.Dt);

            if (plan.Status == SurveyStatus.Outbound)
            {
                SurveyStop natural = SurveyRules.Evaluate(plan, in f.Vitals);
                // A stop starts the return and clears any dwell; control then falls through to
                // Returning in the same frame, so the companion is sent toward the return target
                // at once.
                if (natural != SurveyStop.None) { BeginReturn(in f, natural); dwelling = false; }
                else
                {
                    Outbound(in f, ref a);
                    Snapshot after = Snap();
                    // Changed tells whether anything shown moved: status, stop, current point,
                    // visited or skipped counts, or an arrival this frame.
                    a.Changed = after.Status != before.Status || after.Stop != before.Stop ||
                        after.Current != before.Current || after.Visited != before.Visited ||
                        after.Skipped != before.Skipped || a.Arrived;
                    return a;
                }
            }

            Returning(in f, ref a);
            Snapshot now = Snap();
            // On the return path, finishing also counts as a change even when the counters are
            // equal.
            a.Changed = now.Status != before.Status || now.Stop != before.Stop ||
                now.Current != before.Current || now.Visited != before.Visited ||
                now.Skipped != before.Skipped || a.Arrived || a.Finished;
            return a;
        }

        private Snapshot Snap() => new Snapshot(
            (int)Plan.Status, (int)Plan.Stop, Plan.Current, Plan.Visited, Plan.Skipped);

        /// <summary>
        /// Resolves the target through ChooseReturn on every call, so it can switch between
        /// commander, home and anchor as the distances change.
        /// </summary>
        private void Target(in SurveyFrame f, out float x, out float y, out float z)
        {
            switch (SurveyRules.ChooseReturn(f.Vitals.OwnerPresent, f.Vitals.OwnerDistance,
                f.HomeKnown, f.HomeDistance))
            {
                case SurveyReturnKind.Commander: x = f.OwnerX; y = f.OwnerY; z = f.OwnerZ; break;
                case SurveyReturnKind.Home: x = f.HomeX; y = f.HomeY; z = f.HomeZ; break;
                default: x = Plan.AnchorX; y = Plan.AnchorY; z = Plan.AnchorZ; break;
            }
        }

        private void BeginReturn(in SurveyFrame f, SurveyStop stop)
        {
            // Height is dropped: the return distance handed to the plan is measured on X and Z
            // only.
            Target(in f, out float x, out _, out float z);
            Plan.BeginReturn(stop, CoreText.Format(SurveyTexts.StatusStopped, SurveyText.StopLabel(stop)),
                SurveyPlan.Distance(f.X, f.Z, x, z), f.WorldTicks);
        }

        /// <summary>One step of the outbound walk.</summary>
        private void Outbound(in SurveyFrame f, ref SurveyAction action)
        {
            SurveyPlan plan = Plan;

            // While a current waypoint exists, the companion keeps heading for it until it is dry
            // and at it.
            if (plan.Current >= 0)
            {
                SurveyWaypoint w = plan.Waypoints[plan.Current];
                // Arrival counts only on dry ground; standing at the point while not dry keeps the
                // move order toward it.
                if (f.Dry && plan.IsAtCurrent(f.X, f.Z))
                {
                    Dwell(in f, ref action);
                    return;
                }

                // Moving away cancels any dwell in progress, so coming back starts a new dwell
                // from scratch.
                dwelling = false;
                action.Move = true;
                action.DestX = w.X;
                action.DestY = w.Y;
                action.DestZ = w.Z;
                return;
            }

            // With no current point, the return target is passed to selection as the home
            // position, together with the owner's position.
            Target(in f, out float homeX, out _, out float homeZ);
            SurveySelection selection = plan.TrySelectNext(terrain, f.X, f.Y, f.Z,
                f.Vitals.OwnerPresent, f.OwnerX, f.OwnerZ, homeX, homeZ, out SurveyWaypoint chosen);
            switch (selection)
            {
                case SurveySelection.Selected:
                    action.Move = true;
                    action.DestX = chosen.X;
                    action.DestY = chosen.Y;
                    action.DestZ = chosen.Z;
                    action.Status = SurveyText.Progress(plan);
                    break;

                case SurveySelection.Exhausted:
                {
                    // Running out of candidates reports Completed if at least one point was
                    // visited, otherwise NoReachablePoint. Unlike a stop from Evaluate, this frame
                    // sets the move to the return target itself and does not run Returning.
                    BeginReturn(in f, plan.Visited > 0 ? SurveyStop.Completed : SurveyStop.NoReachablePoint);
                    Target(in f, out float ex, out float ey, out float ez);
                    action.Move = true;
                    action.DestX = ex;
                    action.DestY = ey;
                    action.DestZ = ez;
                    action.Status = CoreText.Text(SurveyTexts.StepRouteDone);
                    break;
                }

                // Any other selection result gives no move order; the action keeps the companion
                // at its own position and the next frame tries again.
                default:
                    action.Status = CoreText.Text(SurveyTexts.StepChecking);
                    break;
            }
        }

        /// <summary>
        /// Stand-and-look at the current point, spread over several frames.
        /// </summary>
        private void Dwell(in SurveyFrame f, ref SurveyAction action)
        {
            // Names the point being looked at as one past the visited count, e.g. 3 visited of 8
            // reads as point 4 of 8.
            action.Status = CoreText.Format(SurveyTexts.StepLooking,
                Plan.Visited + 1, Plan.Waypoints.Count);
            // With no places to check, the point is marked unobserved at once instead of waiting
            // out the timeout.
            if (!f.PlacesAvailable)
            {
                Plan.MarkCurrentUnobserved();
                dwelling = false;
                return;
            }
            // The first dwell frame records the time and pass count and asks for one place pass;
            // judging starts on a later frame.
            if (!dwelling)
            {
                dwelling = true;
                dwellStarted = f.Time;
                dwellPasses = f.PlacePasses;
                action.RequestPlacePass = true;
                return;
            }
            // Wait leaves dwelling set, so later frames keep judging against the same start time
            // and pass count.
            switch (SurveyRules.Dwell(dwellPasses, f.PlacePasses, f.Time - dwellStarted))
            {
                case SurveyDwell.Observed:
                    dwelling = false;
                    // Arrived is reported only when the plan accepts the arrival at this position.
                    if (Plan.ObserveArrival(f.X, f.Y, f.Z, true))
                        action.Arrived = true;
                    break;

                case SurveyDwell.TimedOut:
                    dwelling = false;
                    Plan.MarkCurrentUnobserved();
                    break;
            }
        }

        private void Returning(in SurveyFrame f, ref SurveyAction action)
        {
            Target(in f, out float tx, out float ty, out float tz);
            action.Move = true;
            action.DestX = tx;
            action.DestY = ty;
            action.DestZ = tz;
            action.Status = CoreText.Format(SurveyTexts.StepReturning,
                SurveyText.StopLabel(Plan.Stop), Plan.Visited, Plan.Waypoints.Count);
            // Arrival is checked before the timeout, so reaching the target on the timeout frame
            // still finishes normally.
            if (Plan.ObserveReturnArrival(f.X, f.Y, f.Z, tx, tz, f.Dry))
            {
                // Finishing stops the companion where it stands and ends stepping.
                action.Finished = true;
                action.Move = false;
                action.Continue = false;
                action.DestX = f.X;
                action.DestY = f.Y;
                action.DestZ = f.Z;
            }
            else if (Plan.ReturnTimedOut)
            {
                // A timed-out return marks the plan blocked with a reason and stops the companion
                // in place.
                Plan.MarkBlocked(CoreText.Text(SurveyTexts.ReasonReturnFailed));
                action.Move = false;
                action.Continue = false;
                action.DestX = f.X;
                action.DestY = f.Y;
                action.DestZ = f.Z;
            }
        }

        /// <summary>
        /// Status and stop are stored as ints so the before and after copies compare with plain !=.
        /// </summary>
        private struct Snapshot
        {
            public readonly int Status, Stop, Current, Visited, Skipped;
            public Snapshot(int status, int stop, int current, int visited, int skipped)
            { Status = status; Stop = stop; Current = current; Visited = visited; Skipped = skipped; }
        }
    }


    /// <summary>What the survey says to the player.</summary>
    public static class SurveyText
    {
        /// <summary>Why walking stopped, as the player reads it.</summary>
        public static string StopLabel(SurveyStop stop)
        {
            // Each listed stop reason maps to its own text; InvalidState and any value not listed
            // get the unchecked-body text.
            switch (stop)
            {
                case SurveyStop.None: return CoreText.Text(SurveyTexts.StopNone);
                case SurveyStop.Completed: return CoreText.Text(SurveyTexts.StopCompleted);
                case SurveyStop.Threat: return CoreText.Text(SurveyTexts.StopThreat);
                case SurveyStop.LowHealth: return CoreText.Text(SurveyTexts.StopLowHealth);
                case SurveyStop.LowStamina: return CoreText.Text(SurveyTexts.StopLowStamina);
                case SurveyStop.Overweight: return CoreText.Text(SurveyTexts.StopOverweight);
                case SurveyStop.Freezing: return CoreText.Text(SurveyTexts.StopFreezing);
                case SurveyStop.OwnerLost: return CoreText.Text(SurveyTexts.StopOwnerLost);
                case SurveyStop.TimeBudget: return CoreText.Text(SurveyTexts.StopTimeBudget);
                case SurveyStop.DistanceBudget: return CoreText.Text(SurveyTexts.StopDistanceBudget);
                case SurveyStop.RiskBudget: return CoreText.Text(SurveyTexts.StopRiskBudget);
                case SurveyStop.Cancelled: return CoreText.Text(SurveyTexts.StopCancelled);
                case SurveyStop.Interrupted: return CoreText.Text(SurveyTexts.StopInterrupted);
                case SurveyStop.Swimming: return CoreText.Text(SurveyTexts.StopSwimming);
                case SurveyStop.PathBlocked: return CoreText.Text(SurveyTexts.StopPathBlocked);
                case SurveyStop.NoReachablePoint: return CoreText.Text(SurveyTexts.StopNoReachablePoint);
                default: return CoreText.Text(SurveyTexts.StopBodyUnchecked);
            }
        }

        public static string SkipLabel(SurveySkip skip)
        {
            // Values not listed give an empty string.
            switch (skip)
            {
                case SurveySkip.Unloaded: return CoreText.Text(SurveyTexts.SkipUnloaded);
                case SurveySkip.Water: return CoreText.Text(SurveyTexts.SkipWater);
                case SurveySkip.Steep: return CoreText.Text(SurveyTexts.SkipSteep);
                case SurveySkip.Interior: return CoreText.Text(SurveyTexts.SkipInterior);
                case SurveySkip.Biome: return CoreText.Text(SurveyTexts.SkipBiome);
                case SurveySkip.NoPath: return CoreText.Text(SurveyTexts.SkipNoPath);
                case SurveySkip.PathBlocked: return CoreText.Text(SurveyTexts.SkipPathBlocked);
                case SurveySkip.OwnerRange: return CoreText.Text(SurveyTexts.SkipOwnerRange);
                case SurveySkip.Budget: return CoreText.Text(SurveyTexts.SkipBudget);
                case SurveySkip.NotObserved: return CoreText.Text(SurveyTexts.SkipNotObserved);
                default: return string.Empty;
            }
        }

        /// <summary>Where the survey is.</summary>
        public static string StatusLabel(SurveyPlan plan)
        {
            // Suspended and Blocked add the reason after a colon only when one is set; Done and
            // any other status read as finished.
            switch (plan.Status)
            {
                case SurveyStatus.Outbound: return CoreText.Text(SurveyTexts.StatusOutbound);
                case SurveyStatus.Returning:
                    return CoreText.Format(SurveyTexts.StatusReturning,
                        SurveyText.StopLabel(plan.Stop));
                case SurveyStatus.Suspended:
                    return CoreText.Text(SurveyTexts.StatusSuspended) +
                        (plan.Reason.Length == 0 ? "" : ": " + plan.Reason);
                case SurveyStatus.Blocked:
                    return CoreText.Text(SurveyTexts.StatusBlocked) +
                        (plan.Reason.Length == 0 ? "" : ": " + plan.Reason);
                default: return CoreText.Text(SurveyTexts.StatusFinished);
            }
        }

        /// <summary>The skipped points, counted per reason.</summary>
        public static string SkipBreakdown(SurveyPlan plan)
        {
            var parts = new List<string>();
            // Goes through every SurveySkip value in the order Enum.GetValues returns, skips the
            // value 0, and lists only reasons with a count, e.g. two water skips and one steep
            // skip give "<water label> ×2, <steep label> ×1"; with no skips the result is empty.
            foreach (SurveySkip skip in Enum.GetValues(typeof(SurveySkip)))
            {
                if (skip == 0) continue;
                int count = plan.SkippedFor(skip);
                if (count > 0)
                    parts.Add(SkipLabel(skip) + " ×" + count.ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(", ", parts);
        }

        /// <summary>One line of walking progress.</summary>
        public static string Progress(SurveyPlan plan)
        {
            int total = plan.Waypoints.Count;
            int done = plan.Visited;
            // The point number is visited plus skipped plus one, capped at the total: 8 points
            // with 3 visited and 2 skipped show point 6, while 5 visited and 3 skipped would give
            // 9 and are capped at 8.
            string basic = CoreText.Format(SurveyTexts.ProgressRunning,
                Math.Min(total, done + plan.Skipped + 1).ToString(CultureInfo.InvariantCulture),
                total.ToString(CultureInfo.InvariantCulture),
                done.ToString(CultureInfo.InvariantCulture),
                plan.Skipped.ToString(CultureInfo.InvariantCulture),
                plan.PathMeters.ToString("0", CultureInfo.InvariantCulture),
                plan.MaxPathMeters.ToString("0", CultureInfo.InvariantCulture),
                plan.Radius.ToString("0", CultureInfo.InvariantCulture));
            // Outside the outbound walk, the detailed line is replaced by the status and the
            // visited count.
            if (plan.Status != SurveyStatus.Outbound)
                basic = CoreText.Format(SurveyTexts.ProgressOther, StatusLabel(plan),
                    done.ToString(CultureInfo.InvariantCulture),
                    total.ToString(CultureInfo.InvariantCulture));
            return basic;
        }

        /// <summary>The report the player reads when the walk ends.</summary>
        public static string Report(SurveyPlan plan)
        {
            int total = plan.Waypoints.Count;
            int done = plan.Visited;
            int skipped = plan.Skipped;
            int pending = plan.Pending;
            int percent = SurveyGeometry.CoveragePercent(plan);
            // Optional parts (skipped, pending, return path, stop reason) are added only when
            // non-zero or set.
            var report = new StringBuilder();
            report.Append(CoreText.Format(SurveyTexts.ReportHead,
                plan.Radius.ToString("0", CultureInfo.InvariantCulture),
                plan.AnchorX.ToString("0", CultureInfo.InvariantCulture),
                plan.AnchorZ.ToString("0", CultureInfo.InvariantCulture),
                StatusLabel(plan)));
            report.Append('\n').Append(CoreText.Format(SurveyTexts.ReportVisited, done, total));
            if (skipped > 0)
                report.Append("; ").Append(CoreText.Format(SurveyTexts.ReportSkipped,
                    skipped, SkipBreakdown(plan)));
            if (pending > 0)
                report.Append("; ").Append(CoreText.Format(SurveyTexts.ReportPending, pending));
            report.Append('.');
            report.Append('\n').Append(CoreText.Format(SurveyTexts.ReportCoverage, percent,
                plan.ViewRadius.ToString("0", CultureInfo.InvariantCulture)));
            report.Append('\n').Append(CoreText.Format(SurveyTexts.ReportWalked,
                plan.PathMeters.ToString("0", CultureInfo.InvariantCulture),
                plan.Elapsed.ToString("0", CultureInfo.InvariantCulture)));
            if (plan.ReturnMeters > 0f)
                report.Append(", ").Append(CoreText.Format(SurveyTexts.ReportReturnPath,
                    plan.ReturnMeters.ToString("0", CultureInfo.InvariantCulture)));
            if (plan.Stop != SurveyStop.None)
                report.Append(". ").Append(CoreText.Format(SurveyTexts.ReportStopReason,
                    StopLabel(plan.Stop)));
            report.Append('.');
            // Skipped and pending points together are passed on as the unchecked count.
            report.Append("\n").Append(Findings(plan, percent, total, done, skipped + pending));
            string text = report.ToString();
            // Capped at 900 characters; text beyond that is cut.
            return text.Length <= 900 ? text : text.Substring(0, 900);
        }

        private static string Findings(SurveyPlan plan, int coverage, int total, int visited, int unchecked_)
        {
            // With no new or already-seen finds, the text says nothing was walked if nothing was
            // visited; otherwise it gives coverage and, if any points went unchecked, how many of
            // the total.
            if (plan.FoundNew + plan.FoundSeen == 0)
            {
                if (visited == 0) return CoreText.Text(SurveyTexts.FindingsNoneWalked);
                return CoreText.Format(SurveyTexts.FindingsNoneNew, coverage,
                    unchecked_ > 0
                        ? ", " + CoreText.Format(SurveyTexts.FindingsUnchecked, unchecked_, total)
                        : "");
            }
            // With finds, the danger count and the plan's own findings line are added only when
            // present, then the closing note.
            var line = new StringBuilder(CoreText.Format(SurveyTexts.FindingsFound,
                plan.FoundNew, plan.FoundSeen));
            if (plan.FoundDangers > 0)
                line.Append(", ").Append(CoreText.Format(SurveyTexts.FindingsDangers, plan.FoundDangers));
            line.Append('.');
            if (plan.FindingsLine.Length > 0)
                line.Append(' ').Append(plan.FindingsLine);
            line.Append(' ').Append(CoreText.Text(SurveyTexts.FindingsNote));
            return line.ToString();
        }

        /// <summary>One line for memory.</summary>
        public static string MemoryLine(SurveyPlan plan)
        {
            // SurveyMemoryReceipt.Description uses this line as the body of the memory text.
            int percent = SurveyGeometry.CoveragePercent(plan);
            return CoreText.Format(SurveyTexts.MemoryLine,
                                   plan.Radius.ToString("0", CultureInfo.InvariantCulture),
                                   plan.Visited.ToString(CultureInfo.InvariantCulture),
                                   plan.Waypoints.Count.ToString(CultureInfo.InvariantCulture),
                                   percent.ToString(CultureInfo.InvariantCulture),
                                   plan.FoundNew.ToString(CultureInfo.InvariantCulture),
                                   plan.FoundDangers.ToString(CultureInfo.InvariantCulture),
                                   SurveyText.StopLabel(plan.Stop));
        }

        /// <summary>What the companion says when a walk is accepted.</summary>
        public static string StartAccepted(SurveyPlan plan)
        {
            // Radius, point count and budgets are printed with no decimals in invariant culture.
            return CoreText.Format(SurveyTexts.StartAccepted,
                                   plan.Radius.ToString("0", CultureInfo.InvariantCulture),
                                   plan.Waypoints.Count.ToString(CultureInfo.InvariantCulture),
                                   plan.MaxPathMeters.ToString("0", CultureInfo.InvariantCulture),
                                   plan.MaxSeconds.ToString("0", CultureInfo.InvariantCulture));
        }

        /// <summary>The line shown when no survey has been made yet.</summary>
        public static string NoSurveyYet => CoreText.Text(SurveyTexts.NoSurveyYet);
    }
}
