using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One companion's sitting: a small state machine driven by the
    /// binding from the truth the game allows (is the body still at
    /// the fire, is the animation sitting, did it stand up). It knows
    /// no Valheim type: it answers with what the binding should do.
    /// </summary>
    public sealed class SitSession
    {
        /// <summary>
        /// The NaN timers below mean "not started". Debounce and the settle check set them on first
        /// use.
        /// </summary>
        private SitPhase phase;
        private double phaseSince;
        private double cooldownUntil;
        private double seatedSince;
        private double settleSince = double.NaN;
        private double cantRestSince = double.NaN;
        /// <summary>
        /// Starts at negative infinity, so nothing counts as recently stopped. BeginRise sets it
        /// before any retry is timed.
        /// </summary>
        private double lastStop = double.NegativeInfinity;
        private double heatLostSince = double.NaN;
        private double placeLostSince = double.NaN;
        /// <summary>
        /// Timestamps of the last three involuntary stands, oldest first. Only the first
        /// involuntaryCount entries are valid.
        /// </summary>
        private readonly double[] involuntary = new double[3];
        private int involuntaryCount;
        private SitStandReason pendingReason;

        public SitPhase Phase { get { return phase; } }
        public SitStandReason LastStand { get; private set; }
        public SitStandReason Pending
        {
            // Outside Rising this reads None, even though pendingReason keeps the last value.
            get { return phase == SitPhase.Rising ? pendingReason
                                                   : SitStandReason.None; }
        }

        public int Sits { get; private set; }
        public int Stands { get; private set; }
        public int StopsSent { get; private set; }
        public bool RiseFaulted { get; private set; }

        public double SeatedSeconds(double now)
        {
            return phase == SitPhase.Seated
                ? Math.Max(0.0, now - seatedSince) : 0.0;
        }

        public double CooldownRemaining(double now)
        {
            return Math.Max(0.0, cooldownUntil - now);
        }

        /// <summary>True while another part of the mind must not move
        /// the body: guard, combat, response, and
        /// everything that moves, the lair row included, withhold
        /// before they try.</summary>
        public bool HoldsBody
        {
            // Facing is not included, so other parts of the mind may still move her while she
            // turns toward the fire.
            get { return phase == SitPhase.SittingDown
                         || phase == SitPhase.Seated
                         || phase == SitPhase.Rising; }
        }

        public void Reset()
        {
            // Sits, Stands and StopsSent are not cleared, so they count across resets. Old
            // timestamps stay in the array, but a zero count makes them unused.
            phase = SitPhase.Standing;
            phaseSince = 0.0;
            cooldownUntil = 0.0;
            seatedSince = 0.0;
            settleSince = double.NaN;
            cantRestSince = double.NaN;
            heatLostSince = double.NaN;
            placeLostSince = double.NaN;
            lastStop = double.NegativeInfinity;
            pendingReason = SitStandReason.None;
            involuntaryCount = 0;
            RiseFaulted = false;
            LastStand = SitStandReason.None;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>What forbids being down at all, in priority order:
        /// threat, fresh damage, hazard, water or an
        /// in-air or swimming body, an attack or a dodge, a changed
        /// command, a move demand, other needs, the polite stand,
        /// done resting or no intent, then wetness and cold for a
        /// rest sit, then the slope.</summary>
        public static SitStandReason Blocker(in SitInput i)
        {
            // The order decides which reason is reported when several hold at once. Threat comes
            // before damage, and damage before water.
            if (i.Threat) return SitStandReason.Threat;
            if (i.RecentDamage) return SitStandReason.Damage;
            if (i.Hazard) return SitStandReason.Hazard;
            // A body that is not on the ground reports Water, so the later slope check only ever
            // fails on the angle.
            if (i.Swimming || i.InWater || !i.OnGround)
            {
                return SitStandReason.Water;
            }
            // An attack or dodge reports Threat, so it shares the Threat cooldown and the Threat
            // stand text.
            if (i.InAttackOrDodge) return SitStandReason.Threat;
            if (i.CommandChanged) return SitStandReason.Command;
            if (i.MoveDemand) return SitStandReason.MoveDemand;
            if (i.NeedsOther) return SitStandReason.Needs;
            if (i.PoliteStand) return SitStandReason.Polite;
            if (!i.Intent) return i.RestComplete
                ? SitStandReason.Rested : SitStandReason.NoIntent;
            // Heat and covered body bind only a sit with a rest result:
            // the lair row purpose has no warmth
            // condition at all and may wait beside a wet fire.
            if (i.Purpose == SitPurpose.Rest)
            {
                // Wet and cold block only the Rest purpose. A Wait sit ignores them.
                if (i.Wet) return SitStandReason.Weather;
                if (i.Cold) return SitStandReason.Cold;
            }
            if (!SitRules.SlopeOk(i.SlopeDegrees, i.OnGround))
                return SitStandReason.Slope;
            return SitStandReason.None;
        }

        // A lost condition counts only once it has held for the grace
        // time: a missed frame is not a failure.
        private bool Debounce(bool lost, ref double since, double now)
        {
            // A single clear frame resets the timer. Example: lost from t=10, the check first
            // returns true at t=12.
            if (!lost)
            {
                since = double.NaN;
                return false;
            }
            if (double.IsNaN(since))
            {
                since = now;
            }
            return now - since >= SitRules.GraceSeconds;
        }

        private SitDecision Make(SitAction action,
                                 SitStandReason reason = SitStandReason.None)
        {
            // This stamps the phase as it stands at the call. BeginRise and StartSit change the
            // phase first, so their decision carries the new phase.
            return new SitDecision { Action = action, Reason = reason, Phase = phase };
        }

        private SitDecision BeginRise(double now, SitStandReason reason)
        {
            pendingReason = reason;
            phase = SitPhase.Rising;
            phaseSince = now;
            // The first StandUp counts as a stop, so the retry timer starts from the moment of
            // rising.
            lastStop = now;
            RiseFaulted = false;
            StopsSent++;
            return Make(SitAction.StandUp, reason);
        }

        private void FinishStand(double now)
        {
            LastStand = pendingReason;
            Stands++;
            float grace = SitRules.Cooldown(pendingReason);
            if (SitRules.Involuntary(pendingReason))
            {
                // When the buffer is full, the oldest stamp is shifted out so the newest three are
                // kept.
                if (involuntaryCount == involuntary.Length)
                {
                    for (int n = 1; n < involuntary.Length; n++)
                    {
                        involuntary[n - 1] = involuntary[n];
                    }
                    involuntaryCount--;
                }
                involuntary[involuntaryCount++] = now;
                // Several involuntary leaves inside the loop window: the
                // next sit-down waits a long cooldown.
                if (involuntaryCount == involuntary.Length
                    && now - involuntary[0] <= SitRules.LoopWindowSeconds)
                {
                    grace = Math.Max(grace, SitRules.LongCooldownSeconds);
                }
            }
            // The cooldown is measured from the finished stand, not from the first StandUp. A long
            // rise therefore does not eat into it.
            cooldownUntil = now + grace;
            phase = SitPhase.Standing;
            phaseSince = now;
            settleSince = double.NaN;
            RiseFaulted = false;
        }

        /// <summary>Advance one step from the current truth; returns the
        /// action the binding must take. The state machine
        /// is pure C#: no Valheim type, no animation, no Unity call,
        /// every clock a number passed in, and the binding owns the body's
        /// animator entirely.</summary>
        public SitDecision Update(in SitInput i)
        {
            double now = i.Now;
            // A NaN or infinite clock changes nothing and asks for nothing.
            if (!Finite(now))
            {
                return Make(SitAction.None);
            }
            switch (phase)
            {
                case SitPhase.Standing:
                    // This is checked before availability, so a sitting animation is always
                    // answered with a rise, even when she is unavailable.
                    if (i.AnimSitting)
                    {
                        // An anim says sitting before the state says
                        // enough: the body rises everywhere else, so it
                        // may not be left sitting.
                        return BeginRise(now, SitStandReason.Orphan);
                    }
                    if (!i.Available)
                    {
                        settleSince = double.NaN;
                        return Make(SitAction.None);
                    }
                    // Losing the wish clears the settle and both loss timers, even while a
                    // cooldown runs.
                    if (!Want(i))
                    {
                        settleSince = double.NaN;
                        placeLostSince = heatLostSince = double.NaN;
                        return Make(SitAction.None);
                    }
                    if (now < cooldownUntil)
                    {
                        return Make(SitAction.None);
                    }
                    // She must stand still for SettleSeconds in a row. Any movement restarts the
                    // 0.4 s count.
                    if (i.Moving)
                    {
                        settleSince = double.NaN;
                        return Make(SitAction.None);
                    }
                    if (double.IsNaN(settleSince))
                    {
                        settleSince = now;
                    }
                    if (now - settleSince < SitRules.SettleSeconds)
                    {
                        return Make(SitAction.None);
                    }
                    // An unknown facing error skips turning and sits down at once.
                    if (SitRules.Finite(i.FacingError)
                        && i.FacingError > SitRules.FaceToleranceDegrees)
                    {
                        phase = SitPhase.Facing;
                        phaseSince = now;
                        return Make(SitAction.Face);
                    }
                    return StartSit(now);

                case SitPhase.Facing:
                    if (i.AnimSitting)
                    {
                        return BeginRise(now, SitStandReason.Orphan);
                    }
                    if (!i.Available || !Want(i) || i.Moving)
                    {
                        phase = SitPhase.Standing;
                        phaseSince = now;
                        settleSince = double.NaN;
                        return Make(SitAction.None);
                    }
                    // After 3 s of turning she sits down anyway, even if she is still more than 20
                    // degrees off.
                    if (!SitRules.Finite(i.FacingError)
                        || i.FacingError <= SitRules.FaceToleranceDegrees
                        || now - phaseSince >= SitRules.FaceTimeoutSeconds)
                    {
                        return StartSit(now);
                    }
                    return Make(SitAction.Face);

                case SitPhase.SittingDown:
                    // Seated checks the animation before availability. While sitting down,
                    // availability comes first because the animation may not have started yet.
                    if (!i.Available)
                    {
                        return BeginRise(now, SitStandReason.Unavailable);
                    }
                    // A rest condition already gone while the comfort
                    // animation starts: the animation is real, and
                    // the binding must get up rather than leave a
                    // body that would not rest.
                    SitStandReason pre = Blocker(i);
                    // For a Rest sit, CanSit lost before the animation confirms also makes her
                    // rise. Its reason comes from WeatherOrHeat.
                    if (pre != SitStandReason.None
                        || (i.Purpose == SitPurpose.Rest && !i.CanSit))
                    {
                        return BeginRise(now, pre != SitStandReason.None
                            ? pre : WeatherOrHeat(i));
                    }
                    if (i.AnimSitting)
                    {
                        phase = SitPhase.Seated;
                        phaseSince = now;
                        seatedSince = now;
                        // All loss timers start fresh on entering Seated, so nothing carries over
                        // from an earlier sit.
                        heatLostSince = placeLostSince
                            = cantRestSince = double.NaN;
                        return Make(SitAction.None);
                    }
                    // No sitting animation within 3 s of SitDown means she rises with
                    // AnimationFailed.
                    if (now - phaseSince >= SitRules.ConfirmSeconds)
                    {
                        return BeginRise(now, SitStandReason.AnimationFailed);
                    }
                    return Make(SitAction.None);

                case SitPhase.Seated:
                    if (!i.AnimSitting)
                    {
                        return BeginRise(now, SitStandReason.Interrupted);
                    }
                    if (!i.Available)
                    {
                        return BeginRise(now, SitStandReason.Unavailable);
                    }
                    SitStandReason block = Blocker(i);
                    if (block != SitStandReason.None)
                    {
                        return BeginRise(now, block);
                    }
                    // Heat lost: only for the sit that needs it. A wait
                    // row sit carries its own place, and a
                    // torch the master carries away is no reason to
                    // get back up.
                    if (i.Purpose == SitPurpose.Rest && Debounce(!i.NearFire,
                        ref heatLostSince, now))
                    {
                        return BeginRise(now, SitStandReason.NoHeat);
                    }
                    // Place lost: the companion cannot be on the fire
                    // any more (the master moved her, the anchor failed).
                    // Stand up, never leave her sitting in the wind.
                    if (Debounce(!i.Arrived, ref placeLostSince, now))
                    {
                        return BeginRise(now, SitStandReason.AnchorLost);
                    }
                    // The watchdog: a rest sit that does not
                    // rest is a fault, so she stands rather than replay
                    // the comfort animation as rest.
                    if (i.Purpose == SitPurpose.Rest &&
                        Debounce(!i.CanRest, ref cantRestSince, now)
                        && now - cantRestSince >= SitRules.NoRestGraceSeconds)
                    {
                        return BeginRise(now, SitStandReason.Watchdog);
                    }
                    if (now - seatedSince >= SitRules.MaximumSeatedSeconds)
                    {
                        return BeginRise(now, SitStandReason.Watchdog);
                    }
                    return Make(SitAction.None);

                default: // Rising
                    // The stand is finished only once the animation has stopped sitting and at
                    // least 0.2 s have passed since the rise began.
                    if (!i.AnimSitting && now - phaseSince >= 0.2)
                    {
                        FinishStand(now);
                        return Make(SitAction.None);
                    }
                    if (now - phaseSince >= SitRules.RiseFaultSeconds)
                    {
                        RiseFaulted = true;
                    }
                    // StandUp is resent every 1.5 s, or every 3 s once the rise has lasted 10 s.
                    // The phase stays Rising until the animation stops sitting.
                    if (now - lastStop >= (RiseFaulted
                        ? 3f
                        : SitRules.StopRetrySeconds))
                    {
                        lastStop = now;
                        StopsSent++;
                        return Make(SitAction.StandUp, pendingReason);
                    }
                    return Make(SitAction.None);
            }
        }

        private static SitStandReason WeatherOrHeat(in SitInput i)
        {
            return i.Wet ? SitStandReason.Weather
                : i.Cold ? SitStandReason.Cold
                : i.NearFire ? SitStandReason.Cold : SitStandReason.NoHeat;
        }

        private SitDecision StartSit(double now)
        {
            phase = SitPhase.SittingDown;
            phaseSince = now;
            settleSince = double.NaN;
            Sits++;
            return Make(SitAction.SitDown);
        }

        /// <summary>Whether the companion wants to be down: a wait sit
        /// needs the intent and the place; a rest sit also needs a
        /// seat, the fire's heat and a rest not yet complete. Nothing
        /// may block either.</summary>
        public static bool Want(in SitInput i)
        {
            // A Wait sit needs no seat, fire or unfinished rest. Both purposes need the place
            // reached and no blocker.
            return i.Purpose == SitPurpose.Wait
                ? i.Intent && i.Arrived && Blocker(i) == SitStandReason.None
                : i.Intent && i.CanSit && i.Arrived && i.NearFire
                  && !i.RestComplete && Blocker(i) == SitStandReason.None;
        }
    }
}
