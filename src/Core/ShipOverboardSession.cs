namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One recovery of a companion that went overboard (or swims to a ship brought to hand): swim
    /// to the hull, push against it and jump, take the boarding assist when the jumps fail, and
    /// fall back to swimming ashore when the ship is too fast, too far, gives no boarding point,
    /// the stamina will not last or the climb fails. Standing on the ship ends it Recovered;
    /// standing ashore ends it ShoreReached.
    /// </summary>
    public sealed class ShipOverboardSession
    {
        /// <summary>Seconds the swim back to the ship may take in all before it gives up for the shore.</summary>
        public const float ShipBudgetSeconds = 45f;
        /// <summary>Seconds of pushing and jumping at the hull before the climb counts as failed.</summary>
        public const float ClimbBudgetSeconds = 16f;
        /// <summary>Seconds one boarding assist lifts the body.</summary>
        public const float AssistSeconds = 2f;
        public const int MaxAssists = 2;
        /// <summary>Seconds the swim ashore may take before it ends ShoreFailed.</summary>
        public const float ShoreBudgetSeconds = 90f;
        /// <summary>Seconds with no shore known and no search running before it ends ShoreFailed.</summary>
        public const float NoShoreSeconds = 5f;
        /// <summary>Seconds without a boarding point before it gives up for the shore.</summary>
        public const float NoPointSeconds = 2f;

        private float startedAt, phaseStarted, lastTick, lastJump, noPointSince, noShoreSince;

        public OverboardPhase Phase { get; private set; } = OverboardPhase.Idle;
        /// <summary>Why the ship was given up for the shore; None while the ship is still the goal.</summary>
        public OverboardEnd FallbackReason { get; private set; } = OverboardEnd.None;
        public int Jumps { get; private set; }
        public int Assists { get; private set; }

        public bool Active => Phase != OverboardPhase.Idle && Phase != OverboardPhase.Ended;

        public void Reset()
        {
            Phase = OverboardPhase.Idle;
            FallbackReason = OverboardEnd.None;
            Jumps = Assists = 0;
            startedAt = phaseStarted = lastTick = 0f;
            lastJump = noPointSince = noShoreSince = -1000f;
        }

        /// <summary>
        /// Opens a session on the first frame: on the approach to the hull, or straight on the swim
        /// ashore when the ship is already out of reach. False while one runs, on a clock that is
        /// not a number, or when the body is not this machine's, is dead or the order was taken back.
        /// </summary>
        public bool Begin(in OverboardFrame f)
        {
            if (Active || !ShipPassengerRules.Finite(f.Now) || !f.Executor || !f.NpcAlive || f.Cancelled)
                return false;
            Reset();
            startedAt = phaseStarted = lastTick = f.Now;
            OverboardEnd why = ShipUnreachable(in f);
            if (why == OverboardEnd.None) Phase = OverboardPhase.Approach;
            else { Phase = OverboardPhase.ShoreSwim; FallbackReason = why; }
            return true;
        }

        /// <summary>Ends a running session; the caller books the reason.</summary>
        public void Abort(OverboardEnd end)
        {
            if (!Active) return;
            Phase = OverboardPhase.Ended;
        }

        /// <summary>Why the ship cannot be reached from here, None when it can.</summary>
        private OverboardEnd ShipUnreachable(in OverboardFrame f)
        {
            if (!ShipPassengerRules.Finite(f.ShipSpeed) || f.ShipSpeed > ShipOverboardRules.MaxShipSpeed)
                return OverboardEnd.ShipTooFast;
            if (!ShipPassengerRules.Finite(f.NpcToHull) || f.NpcToHull > ShipOverboardRules.MaxHullMeters)
                return OverboardEnd.ShipTooFar;
            if (!f.BoardPointAvailable && f.Now - startedAt >= NoPointSeconds)
                return OverboardEnd.NoBoardingPoint;
            if (f.BoardPointAvailable && f.BoardRise > ShipOverboardRules.MaxBoardRise)
                return OverboardEnd.NoBoardingPoint;
            if (!ShipOverboardRules.CanSwimAndJump(in f, f.BoardPointAvailable ? f.NpcToBoardPoint : f.NpcToHull)
                && f.NpcToHull > 0f)
                return OverboardEnd.TiredOut;
            return OverboardEnd.None;
        }

        public OverboardStep Step(in OverboardFrame f)
        {
            if (!Active) return new OverboardStep { End = OverboardEnd.None };
            if (!ShipPassengerRules.Finite(f.Now) || f.Now < lastTick) return End(OverboardEnd.BadFacts);
            lastTick = f.Now;
            if (!f.Executor) return End(OverboardEnd.NotExecutor);
            if (!f.NpcAlive) return End(OverboardEnd.Dead);
            if (f.Cancelled) return End(OverboardEnd.Cancelled);
            if (f.Danger) return End(OverboardEnd.Danger);
            // Back on the deck is the success, whatever the phase.
            if (f.NpcStandingOnShip) return End(OverboardEnd.Recovered);
            if (Phase == OverboardPhase.ShoreSwim) return ShoreStep(in f, false);
            if (!f.BoardSwim && !f.CommanderAlive) return End(OverboardEnd.CommanderGone);
            if (!f.ShipPresent) return End(OverboardEnd.ShipGone);
            if (f.Now - startedAt > ShipBudgetSeconds) return ToShore(in f, OverboardEnd.Timeout);

            if (f.BoardPointAvailable) noPointSince = -1000f;
            else if (noPointSince < -999f) noPointSince = f.Now;
            OverboardEnd unreachable = ShipUnreachable(in f);
            if (unreachable == OverboardEnd.NoBoardingPoint && !f.BoardPointAvailable && f.Now - noPointSince < NoPointSeconds)
                unreachable = OverboardEnd.None;
            // Beside the hull the swim is done: tiredness no longer sends the body ashore.
            if (unreachable == OverboardEnd.TiredOut && Phase != OverboardPhase.Approach) unreachable = OverboardEnd.None;
            if (unreachable != OverboardEnd.None) return ToShore(in f, unreachable);

            switch (Phase)
            {
                case OverboardPhase.Approach:
                    if (f.NpcToHull <= 0f || (f.BoardPointAvailable && f.NpcToBoardPoint <= ShipPassengerRules.ClimbDistance))
                    {
                        Enter(OverboardPhase.Climb, f.Now);
                        return ClimbStep(in f);
                    }
                    return Act(OverboardAction.SwimToHull);
                case OverboardPhase.Climb:
                    return ClimbStep(in f);
                case OverboardPhase.Assist:
                    if (f.Now - phaseStarted < AssistSeconds) return Act(OverboardAction.AssistClimb);
                    // The lift is over without the deck: back to the hull for the next try.
                    Jumps = 0;
                    Enter(OverboardPhase.Climb, f.Now);
                    return ClimbStep(in f);
                default:
                    return End(OverboardEnd.BadFacts);
            }
        }

        private OverboardStep ClimbStep(in OverboardFrame f)
        {
            // Drifted away from the boarding point: swim back to it first.
            if (f.NpcToHull > 0f && f.BoardPointAvailable
                && f.NpcToBoardPoint > ShipPassengerRules.ClimbDistance + ShipPassengerRules.ProgressMeters * 2f)
            {
                Enter(OverboardPhase.Approach, f.Now);
                return Act(OverboardAction.SwimToHull);
            }
            if (f.Now - phaseStarted > ClimbBudgetSeconds) return ToShore(in f, OverboardEnd.ClimbFailed);
            bool haveJumpStamina = !(f.JumpStamina > 0f) || f.Stamina >= f.JumpStamina;
            if (Jumps < ShipPassengerRules.MaxJumps)
            {
                if (f.Now - lastJump < ShipPassengerRules.JumpIntervalSeconds) return Act(OverboardAction.PushHull);
                if (!haveJumpStamina) return Act(OverboardAction.Rest);
                Jumps++;
                lastJump = f.Now;
                return Act(OverboardAction.PushJump);
            }
            // The jumps are spent: the boarding assist, at most twice.
            if (f.Now - lastJump < ShipPassengerRules.JumpIntervalSeconds) return Act(OverboardAction.PushHull);
            if (Assists >= MaxAssists) return ToShore(in f, OverboardEnd.ClimbFailed);
            if (!haveJumpStamina) return Act(OverboardAction.Rest);
            Assists++;
            Enter(OverboardPhase.Assist, f.Now);
            var step = Act(OverboardAction.AssistClimb);
            step.AssistStarted = true;
            return step;
        }

        private OverboardStep ToShore(in OverboardFrame f, OverboardEnd why)
        {
            FallbackReason = why;
            Enter(OverboardPhase.ShoreSwim, f.Now);
            return ShoreStep(in f, true);
        }

        private OverboardStep ShoreStep(in OverboardFrame f, bool switched)
        {
            if (f.OnShore) return End(OverboardEnd.ShoreReached);
            if (f.Now - phaseStarted > ShoreBudgetSeconds) return End(OverboardEnd.ShoreFailed);
            OverboardStep step;
            if (ShipPassengerRules.Finite(f.ShoreDistance))
            {
                noShoreSince = -1000f;
                step = Act(OverboardAction.SwimToShore);
            }
            else
            {
                if (noShoreSince < -999f) noShoreSince = f.Now;
                if (!f.ShorePending && f.Now - noShoreSince >= NoShoreSeconds) return End(OverboardEnd.ShoreFailed);
                step = Act(OverboardAction.Rest);
            }
            step.SwitchedToShore = switched;
            return step;
        }

        private void Enter(OverboardPhase phase, float now)
        {
            Phase = phase;
            phaseStarted = now;
        }

        private OverboardStep Act(OverboardAction action)
            => new OverboardStep { Action = action, End = OverboardEnd.None };

        private OverboardStep End(OverboardEnd end)
        {
            Phase = OverboardPhase.Ended;
            return new OverboardStep { Action = OverboardAction.None, End = end };
        }
    }
}
