/*
 * Chooses the companion's gait each frame: sneak, walk, jog or run. Decide tests overriding
 * conditions in a fixed priority: bad input, sneak, water, encumbrance, slope, darkness, indoors,
 * precise arrival and heavy load. It then applies a distance run window and a stamina window, each
 * with separate start and stop values picked by whether the companion is already running. Commit
 * writes the result into the caller-owned GaitState and counts changes. Unless the change is hard,
 * it keeps the current gait for a jog/run toggle less than 0.7 s after the last change.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core {
    /// Mutable run state: the current gait and when it last changed.
    public sealed class GaitState {
        /// <summary>
        /// Starts at jog with ChangedAt far in the past, so the first dwell check never holds a
        /// change back.
        /// </summary>
        public MovementGait Gait = MovementGait.Jog;
        public float ChangedAt = -1000f;
        /// <summary>
        /// Changes counts committed gait switches, and RunStops counts runs ended by low stamina;
        /// both only grow until Reset.
        /// </summary>
        public int Changes;
        public int RunStops;
        public GaitReason LastReason;
        public void Reset() {
            Gait = MovementGait.Jog;
            ChangedAt = -1000f;
            Changes = 0;
            RunStops = 0;
            LastReason = GaitReason.Default;
        }
    }
    /// The action the companion node performs on the native character each frame.
    public readonly struct GaitDecision {
        public readonly MovementGait Gait;
        public readonly GaitReason Reason;
        public GaitDecision(MovementGait gait, GaitReason reason) {
            Gait = gait;
            Reason = reason;
        }
        public bool Run {
            get { return Gait == MovementGait.Run; }
        }
        public bool Walk {
            get { return Gait == MovementGait.Walk; }
        }
        public bool Sneak {
            get { return Gait == MovementGait.Sneak; }
        }
    }
    public static class MovementGaitPolicy {
        /// Follow run thresholds in metres of commander distance. The start threshold is above the
        /// stop threshold so the companion does not toggle on a gap that hovers at the boundary.
        public const float FollowRunStart = 7f;
        public const float FollowRunStop = 5f;
        /// <summary>
        /// Tighter 3.2–3.6 m window used while following a commander who is running, so the
        /// companion keeps pace.
        /// </summary>
        public const float MatchRunStart = 3.6f;
        public const float MatchRunStop = 3.2f;
        public const float CommanderRunningFactor = 1.2f;

        public const float TaskRunStart = 8f;
        public const float TaskRunStop = 3.5f;

        public const float ReturnRunStart = 6f;
        public const float ReturnRunStop = 3f;

        public const float ShelterRunStart = 4f;
        public const float ShelterRunStop = 2f;

        /// <summary>
        /// Urgent and flee window: run as soon as the goal is more than 1.5 m away, and stop only
        /// within 1 m.
        /// </summary>
        public const float UrgentRunStart = 1.5f;
        public const float UrgentRunStop = 1f;

        public const float PreciseWalkDistance = 1.4f;
        /// <summary>
        /// Each stamina threshold is the larger of a fixed minimum and a fraction of max stamina.
        /// With max 100, a normal start is max(25, 55) = 55 and a normal stop is max(22, 32) = 32.
        /// </summary>
        public const float StartFraction = 0.55f;
        public const float StartMinimum = 25f;
        public const float MatchStartFraction = 0.40f;
        public const float MatchStartMinimum = 22f;
        public const float StopFraction = 0.32f;
        public const float StopMinimum = 22f;
        public const float UrgentStartFraction = 0.35f;
        public const float UrgentStartMinimum = 20f;
        public const float UrgentStopFraction = 0.22f;
        public const float UrgentStopMinimum = 9f;
        public const float AlertStartFraction = 0.75f;
        public const float AlertStopFraction = 0.55f;
        public const float WorkReserveFraction = 0.45f;

        /// <summary>
        /// Load fraction from which a non-urgent, non-matching companion jogs instead of running
        /// while within 14 m of the target.
        /// </summary>
        public const float HeavyLoad = 0.9f;
        public const float HeavyLoadCatchUp = 14f;

        /// <summary>
        /// Non-urgent moves jog on slopes above 30° and walk from 32°. Urgent moves skip the walk
        /// rule and drop to jog only above 40°.
        /// </summary>
        public const float MaxRunSlopeDegrees = 30f;
        public const float MaxUrgentRunSlopeDegrees = 40f;
        public const float WalkSlopeDegrees = 32f;
        public const float MinDwellSeconds = 0.7f;
        public const float DefaultRunDrain = 10f;
        public const float FallbackJogSpeed = 4f;
        public const float FallbackRunSpeed = 6.5f;
        private static bool Finite(float v) {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
        /// Stamina the companion must have before it may start a run over a distance.
        public static float StartThreshold(float max, GaitUrgency urgency, bool alert) {
            // With max 100, the urgent start is max(20, 35) = 35 and the alert start is max(25,
            // 75) = 75.
            if (urgency == GaitUrgency.Urgent) {
                return Math.Max(UrgentStartMinimum, max * UrgentStartFraction);
            }
            if (alert) {
                return Math.Max(StartMinimum, max * AlertStartFraction);
            }
            return Math.Max(StartMinimum, max * StartFraction);
        }
        /// Stamina below which a running companion must stop running. Always under the
        /// start threshold: the gap in between is what stops the gait toggling each frame.
        public static float StopThreshold(float max, GaitUrgency urgency, bool alert) {
            if (urgency == GaitUrgency.Urgent) {
                return Math.Max(UrgentStopMinimum, max * UrgentStopFraction);
            }
            if (alert) {
                return Math.Max(StopMinimum, max * AlertStopFraction);
            }
            return Math.Max(StopMinimum, max * StopFraction);
        }
        /// <summary>
        /// The commander counts as running at 1.2 times jog speed, so with a 4 m/s jog that is 4.8
        /// m/s.
        /// </summary>
        public static bool CommanderRuns(float commanderSpeed, float jogSpeed) {
            return Finite(commanderSpeed) && Finite(jogSpeed) && jogSpeed > 0f
                && commanderSpeed >= jogSpeed * CommanderRunningFactor;
        }
        public static void RunWindow(GaitGoal goal, GaitUrgency urgency, bool commanderRunning,
            out float start, out float stop) {
            // Urgency or fleeing overrides the goal, shelter comes next, and otherwise the goal
            // picks the window.
            if (urgency == GaitUrgency.Urgent || goal == GaitGoal.Flee) {
                start = UrgentRunStart;
                stop = UrgentRunStop;
                return;
            }
            if (urgency == GaitUrgency.Shelter) {
                start = ShelterRunStart;
                stop = ShelterRunStop;
                return;
            }
            switch (goal) {
                case GaitGoal.Follow:
                    if (commanderRunning) {
                        start = MatchRunStart;
                        stop = MatchRunStop;
                    } else {
                        start = FollowRunStart;
                        stop = FollowRunStop;
                    }
                    break;
                case GaitGoal.Return:
                    start = ReturnRunStart;
                    stop = ReturnRunStop;
                    break;
                default:
                    start = TaskRunStart;
                    stop = TaskRunStop;
                    break;
            }
        }
        /// Stamina needed to cover a distance at running pace. 0 when the distance is
        /// unknown: the run-window thresholds alone then decide.
        public static float RunCost(float distance, float runSpeed, float drainPerSecond) {
            // Example: 30 m at 6 m/s with a drain of 10 per second costs 50 stamina. Run speeds at
            // or under 0.5 fall back to 6.5, and a non-positive drain falls back to 10.
            if (!Finite(distance) || distance <= 0f) {
                return 0f;
            }
            float speed = Finite(runSpeed) && runSpeed > 0.5f ? runSpeed : FallbackRunSpeed;
            float drain = Finite(drainPerSecond) && drainPerSecond > 0f ? drainPerSecond : DefaultRunDrain;
            return distance / speed * drain;
        }
        public static GaitDecision Decide(in GaitInput i, GaitState state) {
            if (state == null) {
                throw new ArgumentNullException("state");
            }
            // Untrusted game and persistence values become the conservative safe gait.
            if (!Finite(i.Now) || !Finite(i.GoalDistance) || !Finite(i.Stamina)
                || !Finite(i.MaxStamina) || i.MaxStamina <= 0f || i.GoalDistance < 0f
                || !Finite(i.CommanderDistance)) {
                // Bad input commits jog as a hard change, so dwell never delays it.
                return Commit(state, i.Now, MovementGait.Jog, GaitReason.Invalid, true);
            }
            float jog = Finite(i.JogSpeed) && i.JogSpeed > 0.5f ? i.JogSpeed : FallbackJogSpeed;
            bool urgent = i.Urgency == GaitUrgency.Urgent || i.Goal == GaitGoal.Flee;
            bool wasRunning = state.Gait == MovementGait.Run;
            // Sneaking wins over everything that follows unless the move is urgent or in water.
            if (i.SneakRequested && !urgent && !i.InWater) {
                return Commit(state, i.Now, MovementGait.Sneak, GaitReason.Sneaking, true);
            }
            if (i.InWater) {
                return Commit(state, i.Now, MovementGait.Jog, GaitReason.Water, true);
            }
            if (i.Encumbered || i.NativeRunBlocked) {
                return Commit(state, i.Now, MovementGait.Jog, GaitReason.NativeRefusal, true);
            }
            float slopeLimit = urgent ? MaxUrgentRunSlopeDegrees : MaxRunSlopeDegrees;
            bool steep = Finite(i.SlopeDegrees) && i.SlopeDegrees > slopeLimit;
            if (!urgent && Finite(i.SlopeDegrees) && i.SlopeDegrees >= WalkSlopeDegrees) {
                return Commit(state, i.Now, MovementGait.Walk, GaitReason.Slope, true);
            }
            if (steep) {
                return Commit(state, i.Now, MovementGait.Jog, GaitReason.Slope, true);
            }
            if (i.Dark && !urgent) {
                return Commit(state, i.Now, MovementGait.Jog, GaitReason.Dark, true);
            }
            // A running commander is only counted while following a known commander; it lowers the
            // run window and the stamina start, and it bypasses the indoors and heavy-load jog.
            bool commanderRunning = i.Goal == GaitGoal.Follow && i.CommanderKnown
                && CommanderRuns(i.CommanderSpeed, jog);
            if (i.Indoors && !urgent && !commanderRunning) {
                return Commit(state, i.Now, MovementGait.Jog, GaitReason.Indoors, true);
            }
            if (i.Goal == GaitGoal.Precise && i.GoalDistance <= PreciseWalkDistance && !urgent) {
                return Commit(state, i.Now, MovementGait.Walk, GaitReason.Arrival, true);
            }
            // When following with a positive commander distance, that distance replaces the goal
            // distance for the run window.
            float distance = i.Goal == GaitGoal.Follow && i.CommanderDistance > 0f
                ? i.CommanderDistance : i.GoalDistance;
            float start, stop;
            RunWindow(i.Goal, i.Urgency, commanderRunning, out start, out stop);
            float startAt = start;
            float stopAt = stop;
            if (!urgent && Finite(i.LoadFraction) && i.LoadFraction >= HeavyLoad
                && !commanderRunning && distance < HeavyLoadCatchUp) {
                // A heavy load blocks starting a run. A run already under way continues while
                // distance still exceeds the stop value.
                if (!wasRunning || !(distance > stopAt)) {
                    return Commit(state, i.Now, MovementGait.Jog, GaitReason.HeavyLoad, true);
                }
            }
            // A shaky companion still hurries, but stops burning itself out to get there sooner
            bool alert = i.CombatAlert && !urgent;
            float needs = i.MaxStamina;
            float staminaStartAt = StartThreshold(needs, i.Urgency, alert);
            float staminaStopAt = StopThreshold(needs, i.Urgency, alert);
            // Matching a running commander lowers the start to max(22, 40%), but only when neither
            // alert nor urgent.
            if (commanderRunning && !alert && !urgent) {
                staminaStartAt = Math.Max(MatchStartMinimum, needs * MatchStartFraction);
            }
            if (i.WorkAtGoal && !urgent && !alert) {
                // Work at the goal needs a 45% reserve left on arrival. With max 100, 30 m at 6
                // m/s and a drain of 10 per second gives a start of 45 + 50 = 95 and a stop of at
                // least 45.
                float arrival = needs * WorkReserveFraction
                    + RunCost(i.GoalDistance, i.RunSpeed, i.RunDrainPerSecond);
                staminaStartAt = Math.Max(staminaStartAt, arrival);
                staminaStopAt = Math.Max(staminaStopAt, needs * WorkReserveFraction);
            }
            // Capping the start at 95% of max keeps a full stamina bar able to start a run
            // whatever the reserve arithmetic gave.
            if (staminaStartAt > needs * 0.95f) {
                staminaStartAt = needs * 0.95f;
            }
            // The stop threshold has to sit clearly under the start threshold: the gap between
            // them is what stops the run toggling frame to frame.
            if (staminaStopAt >= staminaStartAt) {
                // Example: with max 30 while matching, start is max(22, 12) = 22 and stop is
                // max(22, 9.6) = 22, so stop drops to 17.6.
                staminaStopAt = staminaStartAt * 0.8f;
            }
            // A running companion keeps running until within the stop distance; an idle one starts
            // only beyond the start distance. This jog is hard only when urgent, so a normal
            // near-enough stop can be held by dwell.
            if (wasRunning ? distance <= stopAt : distance <= startAt) {
                return Commit(state, i.Now, MovementGait.Jog, wasRunning ? GaitReason.CloseEnough : GaitReason.NearEnough, urgent);
            }
            // Running stops at or below the stop threshold, while starting needs at least the
            // start threshold; stopping a run this way is counted in RunStops.
            if (wasRunning ? i.Stamina <= staminaStopAt : i.Stamina < staminaStartAt) {
                if (wasRunning) {
                    state.RunStops++;
                }
                return Commit(state, i.Now, MovementGait.Jog, wasRunning ? GaitReason.TiredRunStop : GaitReason.TiredNoRun, true);
            }
            GaitReason reason = urgent ? GaitReason.Urgent
                : i.Urgency == GaitUrgency.Shelter ? GaitReason.Shelter
                : commanderRunning ? GaitReason.MatchCommander : GaitReason.GoalFar;
            // A non-urgent run start is soft, so dwell can delay it.
            return Commit(state, i.Now, MovementGait.Run, reason, urgent);
        }
        private static GaitDecision Commit(GaitState state, float now, MovementGait wanted,
            GaitReason reason, bool hard) {
            // Hard commits skip dwell. Soft ones are held only when both gaits are jog or run and
            // less than 0.7 s have passed since ChangedAt.
            MovementGait current = state.Gait;
            if (wanted != current) {
                // Dwell only smooths over the jog/run toggle near thresholds; never delays stopping
                // the run over slope/danger, nor anything else.
                bool toggle = (wanted == MovementGait.Jog || wanted == MovementGait.Run)
                    && (current == MovementGait.Jog || current == MovementGait.Run);
                // Example: a jog-to-run request at 5.3 s after a change at 5.0 s is refused; state
                // keeps jog and the decision reports Dwell.
                if (!hard && toggle && Finite(now) && now - state.ChangedAt < MinDwellSeconds) {
                    state.LastReason = GaitReason.Dwell;
                    return new GaitDecision(current, GaitReason.Dwell);
                }
                state.Gait = wanted;
                // A non-finite time keeps the previous timestamp, so later dwell checks still
                // compare against a real time.
                state.ChangedAt = Finite(now) ? now : state.ChangedAt;
                state.Changes++;
            }
            // A commit that keeps the same gait only updates the reason; ChangedAt and Changes
            // stay untouched.
            state.LastReason = reason;
            return new GaitDecision(state.Gait, reason);
        }
    }
}
