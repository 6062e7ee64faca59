using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    #region the long walk as a state object
    /// <summary>
    /// The long walk as a state object: begin, then step; the session returns the CURRENT
    /// stretch's target to walk to. The session never issues paths and never touches the scene.
    /// </summary>
    public sealed class LongTravelSession
    {
        /// <summary>
        /// Paused and WarmingUp still count as an active walk.
        /// </summary>
        public TravelStatus Status { get; private set; } = TravelStatus.Idle;
        public TravelBlock Block { get; private set; } = TravelBlock.None;
        public TravelPause Pause { get; private set; } = TravelPause.None;
        public int SegmentIndex { get; private set; }
        public int TotalReplans { get; private set; }
        /// <summary>Replans since the last reached stretch.</summary>
        public int SegmentReplans { get; private set; }
        public bool Active => Status == TravelStatus.Moving || Status == TravelStatus.WarmingUp
            || Status == TravelStatus.Paused;
        /// <summary>Where to walk now.</summary>
        public float TargetX => targetX;
        public float TargetZ => targetZ;
        /// <summary>The world height under the current stretch's target.</summary>
        public float TargetY { get; private set; }
        /// <summary>True once a stretch exists.</summary>
        public bool HaveSegment => haveSegment;
        public float GoalX => goalX;
        public float GoalZ => goalZ;
        public int FailedPoints => failed.Count;

        // Stretch state (current segment).
        private bool haveSegment;
        private float targetX, targetZ;
        private float goalX, goalZ;
        private float stopDistance;
        private double segmentDeadline, warmupUntil;
        private bool holdCombat, holdStorm, holdNight;
        private readonly LongTravelFailedPoints failed = new LongTravelFailedPoints();
        /// <summary>
        /// Threat zones the walk does not cross when choosing a stretch.
        /// </summary>
        public TravelAvoidZones Avoid { get; } = new TravelAvoidZones();
        /// <summary>
        /// The preferred side starts positive, flips on every replan, and returns to positive on
        /// each reached stretch.
        /// </summary>
        private float preferSide = 1f;
        /// <summary>
        /// NaN means no Step has run since Begin.
        /// </summary>
        private double lastNow = double.NaN;
        /// <summary>
        /// -1 means the clear-weather or no-enemy time has not started counting.
        /// </summary>
        private double stormClearSince = -1d, combatClearSince = -1d;
        /// <summary>
        /// -1 forces the goal check for any nonzero mask. After that, the goal is sampled again
        /// only when the mask changes.
        /// </summary>
        private int goalCheckedMask = -1;
        private bool goalAvoided;

        /// <summary>Start walking toward a point; nothing moves until the first Step.</summary>
        public void Begin(double now, float x, float z, float stop)
        {
            // Begin clears failed points too, so Retarget drops those of the old goal.
            failed.Clear();
            haveSegment = false;
            SegmentIndex = TotalReplans = SegmentReplans = 0;
            preferSide = 1f;
            Block = TravelBlock.None;
            Pause = TravelPause.None;
            holdCombat = holdStorm = holdNight = false;
            goalCheckedMask = -1;
            goalAvoided = false;
            stormClearSince = combatClearSince = -1d;
            lastNow = double.NaN;
            // On invalid input the old goal is kept and the walk is Blocked.
            if (!ActiveWorldGeometry.FinitePoint(x, z) || double.IsNaN(now))
            {
                Status = TravelStatus.Blocked;
                Block = TravelBlock.InvalidInput;
                return;
            }
            goalX = x;
            goalZ = z;
            // A NaN or infinite stop distance becomes 3, and anything below 0.5, negatives
            // included, becomes 0.5.
            stopDistance = Math.Max(0.5f, (float.IsNaN(stop) || float.IsInfinity(stop)) ? 3f : stop);
            Status = TravelStatus.Moving;
        }

        /// <summary>Stop the walk (arrival is not a cancel — that is a completed walk).</summary>
        public void Cancel()
        {
            // Arrived and Blocked keep their status. Only an active walk becomes Cancelled.
            if (Active) Status = TravelStatus.Cancelled;
            haveSegment = false;
        }

        /// <summary>Retarget: same walk, a new goal, new stretch.</summary>
        public void Retarget(double now, float x, float z, float stop) { Begin(now, x, z, stop); }

        private TravelStep Make(TravelStatus status, float tx, float tz, bool hold, TravelPause pause,
            TravelBlock block, float dist)
        {
            // A non-moving step gets a stop distance of 0. A moving step uses the walk's stop
            // distance on the final stretch and 1.5 m elsewhere.
            return new TravelStep(status, tx, tz,
                status == TravelStatus.Moving ? (haveSegment && SegmentIsFinal ? stopDistance : 1.5f) : 0f,
                hold, pause, block, SegmentIndex, dist);
        }

        private bool SegmentIsFinal
        {
            get
            {
                // A stretch is final when its target is within 1 cm of the goal on both axes.
                return haveSegment && Math.Abs(targetX - goalX) < 0.01f
                    && Math.Abs(targetZ - goalZ) < 0.01f;
            }
        }

        /// <summary>One walk decision: pause, replan, or hold. Never issues a path.</summary>
        public TravelStep Step(double now, in TravelFacts f, ITravelProbe probe, LongTravelSettings s)
        {
            if (!Active)
            {
                return new TravelStep(Status, goalX, goalZ, 0f, true, Pause, Block, SegmentIndex,
                    ActiveWorldGeometry.DistanceXZ(f.X, f.Z, goalX, goalZ));
            }
            if (probe == null || s == null || double.IsNaN(now)
                || !ActiveWorldGeometry.FinitePoint(f.X, f.Z) || !ActiveWorldGeometry.Finite(f.Y))
            {
                return Fail(TravelBlock.InvalidInput, in f);
            }
            // A clock that steps backwards drops the stretch and restarts the hold timers.
            if (!double.IsNaN(lastNow) && now < lastNow)
            {
                haveSegment = false;
                stormClearSince = combatClearSince = -1d;
            }
            lastNow = now;

            float distToGoal = ActiveWorldGeometry.DistanceXZ(f.X, f.Z, goalX, goalZ);
            // Arrival is tested before the stretch cap and the pauses, so a walker at the goal
            // arrives even in combat.
            if (distToGoal <= stopDistance)
            {
                Status = TravelStatus.Arrived;
                haveSegment = false;
                Pause = TravelPause.None;
                return new TravelStep(Status, goalX, goalZ, 0f, true, TravelPause.None,
                    TravelBlock.None, SegmentIndex, distToGoal);
            }
            // This caps the walk at 400 reached stretches. Replans are capped separately in
            // Replan.
            if (SegmentIndex >= 400)
            {
                return Fail(TravelBlock.TooManyReplans, in f);
            }
            // An outbound walk refuses a goal inside an avoided biome; the way home ignores the mask.
            int activeBiomeMask = f.IsReturn ? 0 : f.AvoidBiomes;
            if (activeBiomeMask != 0)
            {
                if (goalCheckedMask != activeBiomeMask)
                {
                    goalCheckedMask = activeBiomeMask;
                    goalAvoided = (probe.Sample(goalX, goalZ).Biome & activeBiomeMask) != 0;
                }
                if (goalAvoided) return Fail(TravelBlock.BiomeUnready, in f);
            }

            // --- Pause law, in priority order.
            TravelPause pause = EvaluatePause(now, in f, s);
            if (pause != TravelPause.None)
            {
                Status = TravelStatus.Paused;
                Pause = pause;
                // The paused step targets the walker's own position.
                return new TravelStep(Status, f.X, f.Z, 0f, true, pause, TravelBlock.None,
                    SegmentIndex, distToGoal);
            }
            Pause = TravelPause.None;

            // --- Stretch reached?
            if (haveSegment)
            {
                float stretchDist = ActiveWorldGeometry.DistanceXZ(f.X, f.Z, targetX, targetZ);
                if (stretchDist <= (SegmentIsFinal ? stopDistance : s.ArrivalMeters))
                {
                    haveSegment = false;
                    SegmentIndex++;
                    SegmentReplans = 0;
                    // Reaching a stretch resets SegmentReplans but not TotalReplans.
                    preferSide = 1f;
                }
                else if (f.NavigationFailed || now > segmentDeadline
                    || (f.Path == TravelPath.NotReady && now >= warmupUntil))
                {
                    // Only a passed deadline is reported as Timeout. A navigation failure or an
                    // expired warm-up is NoSegment.
                    TravelBlock why = now > segmentDeadline ? TravelBlock.Timeout : TravelBlock.NoSegment;
                    // Fail reuses the Block that Replan set.
                    if (!Replan(why)) return Fail(Block, in f);
                }
            }
            // --- New stretch?
            if (!haveSegment)
            {
                TravelSegment next;
                TravelBlock nextBlock;
                bool haveNext = Core.LongTravelPlanner.TryNextSegment(f.X, f.Z, f.Y, goalX, goalZ, s, probe,
                    preferSide, failed,
                    f.HasPlayer ? f.PlayerX : float.NaN, f.HasPlayer ? f.PlayerZ : float.NaN,
                    f.HasPlayer ? f.MaxPlayerDistance : 0f, activeBiomeMask, Avoid, out next, out nextBlock);
                if (!haveNext && nextBlock == TravelBlock.ThreatAhead && f.IsReturn)
                {
                    // On the way home, a walk blocked only by threat zones is planned again
                    // without them.
                    haveNext = Core.LongTravelPlanner.TryNextSegment(f.X, f.Z, f.Y, goalX, goalZ, s, probe,
                        preferSide, failed,
                        f.HasPlayer ? f.PlayerX : float.NaN, f.HasPlayer ? f.PlayerZ : float.NaN,
                        f.HasPlayer ? f.MaxPlayerDistance : 0f, 0, null, out next, out nextBlock);
                }
                if (!haveNext)
                {
                    if (nextBlock == TravelBlock.Unloaded)
                    {
                        // The way on is not loaded yet: paused, not blocked.
                        Status = TravelStatus.Paused;
                        Pause = TravelPause.NotLoaded;
                        return new TravelStep(Status, f.X, f.Z, 0f, true,
                            TravelPause.NotLoaded, TravelBlock.None, SegmentIndex, distToGoal);
                    }
                    if (nextBlock == TravelBlock.ThreatAhead)
                    {
                        Status = TravelStatus.Paused;
                        Pause = TravelPause.ThreatAhead;
                        return new TravelStep(Status, f.X, f.Z, 0f, true,
                            TravelPause.ThreatAhead, TravelBlock.None, SegmentIndex, distToGoal);
                    }
                    if (nextBlock == TravelBlock.BiomeUnready)
                    {
                        // The only way on is through an avoided biome: the walk is blocked.
                        return Fail(TravelBlock.BiomeUnready, in f);
                    }
                    // Other reasons count as a replan and flip the preferred side. No stretch is
                    // held here, so no failed point is added.
                    if (!Replan(nextBlock)) return Fail(Block, in f);
                    // Replanned: hold this frame and look for a stretch again on the next.
                    return new TravelStep(TravelStatus.WarmingUp, f.X, f.Z, 0f, true,
                        TravelPause.None, TravelBlock.None, SegmentIndex, distToGoal);
                }
                targetX = next.TargetX;
                targetZ = next.TargetZ;
                TargetY = next.TargetY;
                haveSegment = true;
                segmentDeadline = now + Core.LongTravelPlanner.SegmentDeadlineSeconds(next.Length);
                // A path still NotReady 20 s after the stretch was chosen triggers a replan on a
                // later step.
                warmupUntil = now + 20.0;
            }

            // --- Hold while the path to the stretch is not ready yet.
            if (f.Path == TravelPath.Unknown || f.Path == TravelPath.NotReady)
            {
                Status = TravelStatus.WarmingUp;
                return new TravelStep(Status, targetX, targetZ, SegmentIsFinal ? stopDistance : 1.5f,
                    true, TravelPause.None, TravelBlock.None, SegmentIndex, distToGoal);
            }
            Status = TravelStatus.Moving;
            return Make(TravelStatus.Moving, targetX, targetZ, false, TravelPause.None, TravelBlock.None,
                distToGoal);
        }

        /// <summary>
        /// The current stretch is unusable: mark it failed and try around it.
        /// </summary>
        public void NoteSegmentFailed()
        {
            if (!Active || !haveSegment)
            {
                return;
            }
            // When Replan refuses, Block already holds Timeout or TooManyReplans.
            if (!Replan(TravelBlock.NoSegment))
            {
                Status = TravelStatus.Blocked;
            }
        }

        private bool Replan(TravelBlock why)
        {
            if (haveSegment)
            {
                // The target is recorded as failed only while a stretch exists. TryNextSegment
                // then skips headings within 6 m of it.
                failed.Add(targetX, targetZ);
            }
            haveSegment = false;
            SegmentReplans++;
            TotalReplans++;
            preferSide = -preferSide;
            // The fourth replan since the last reached stretch, or the thirteenth in the walk,
            // blocks it. Timeout survives as the reason only when it caused the last replan.
            if (SegmentReplans > 3 || TotalReplans > 12)
            {
                Status = TravelStatus.Blocked;
                Block = why == TravelBlock.Timeout ? TravelBlock.Timeout : TravelBlock.TooManyReplans;
                return false;
            }
            return true;
        }

        private TravelStep Fail(TravelBlock block, in TravelFacts f)
        {
            Status = TravelStatus.Blocked;
            Block = block;
            haveSegment = false;
            return new TravelStep(Status, f.X, f.Z, 0f, true, TravelPause.None, block, SegmentIndex,
                ActiveWorldGeometry.DistanceXZ(f.X, f.Z, goalX, goalZ));
        }

        // The pause law. Priority: travel not allowed > low fps > combat > return trip >
        // freezing > overloaded > storm > night.
        private TravelPause EvaluatePause(double now, in TravelFacts f, LongTravelSettings s)
        {
            if (!f.TravelAllowed) return TravelPause.KeepAliveOff;
            if (f.LowFps) return TravelPause.LowFps;
            // Combat holds the walk, and keeps holding it for three seconds after the last enemy.
            if (f.Enemies > 0)
            {
                holdCombat = true;
                combatClearSince = -1d;
                return TravelPause.Combat;
            }
            if (holdCombat)
            {
                // The three seconds count from the first step that sees no enemies.
                if (combatClearSince < 0d) combatClearSince = now;
                if (now - combatClearSince < 3d) return TravelPause.Combat;
                holdCombat = false;
            }
            // Combat and the checks before it still hold a walk home. Freezing, overload, storm
            // and night do not.
            if (f.IsReturn)
            {
                // The walk home is not held by weather or night.
                holdStorm = holdNight = false;
                return TravelPause.None;
            }
            if (f.Freezing) return TravelPause.Freezing;
            if (f.Overloaded) return TravelPause.Overloaded;
            if (s.PauseInStorm)
            {
                if (f.Storm) { holdStorm = true; stormClearSince = -1d; return TravelPause.Storm; }
                if (holdStorm)
                {
                    if (stormClearSince < 0d) stormClearSince = now;
                    // A storm keeps the walk held for 20 s after it clears. A new storm restarts
                    // that count.
                    if (now - stormClearSince < 20d) return TravelPause.Storm;
                    holdStorm = false;
                }
            }
            // A NaN day fraction, or night pausing turned off, clears the night hold.
            if (s.PauseAtNight && !float.IsNaN(f.DayFraction))
            {
                // The same rest window as the daily routine.
                bool inRest = holdNight
                    ? Core.DailyRoutineRules.InRestContinue(f.DayFraction)
                    : Core.DailyRoutineRules.InRestStart(f.DayFraction);
                holdNight = inRest;
                if (inRest) return TravelPause.Night;
            }
            else holdNight = false;
            return TravelPause.None;
        }
    }

    #endregion
}
