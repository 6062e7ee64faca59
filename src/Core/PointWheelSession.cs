/*
 * Tracks a hold-to-open command wheel frame by frame. A key press moves it from Closed to Pending;
 * holding it for 0.32 s opens it; then a click or release over a slot, a release elsewhere, or an
 * interruption closes it again. Each Update returns a WheelStep telling the caller whether the
 * wheel opened this frame and, on closing, why and which slot was chosen. After every close the
 * key must be seen up once before a new press counts.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One frame's outcome: Opened is true only on the frame the wheel opens, and Chosen carries a
    /// slot only when the exit is Chosen.
    /// </summary>
    public readonly struct WheelStep
    {
        public bool Opened { get; }
        public WheelExit Exit { get; }
        public WheelHit Chosen { get; }

        public WheelStep(bool opened, WheelExit exit, WheelHit chosen) { Opened = opened; Exit = exit; Chosen = chosen; }

        public bool Closed => Exit != WheelExit.None;
        public static WheelStep Idle => default(WheelStep);
        public override string ToString() => (Opened ? "opened " : "") + (Closed ? "exit=" + Exit + (Chosen.Kind == WheelHitKind.Outside ? "" : " chose " + Chosen) : "");
    }

    public sealed class PointWheelSession
    {
        /// <summary>
        /// With a press at 10.00 s, the wheel opens on the first update at or after 10.32 s.
        /// </summary>
        public const double OpenSeconds = 0.32;

        double pressedAt;
        /// <summary>
        /// Set by every effective Close. It is cleared only by a Closed-phase update that sees the
        /// key up.
        /// </summary>
        bool needRelease;

        public WheelPhase Phase { get; private set; }

        /// <summary>
        /// True only while Open. Pending does not count.
        /// </summary>
        public bool LockHeld => Phase == WheelPhase.Open;

        public bool AwaitingRelease => needRelease;

        public WheelExit LastExit { get; private set; }

        public WheelHit Hover { get; private set; }

        /// <summary>
        /// Counts transitions into Open and is never reset here.
        /// </summary>
        public int Opens { get; private set; }

        public WheelStep Update(in WheelInput input)
        {
            // A non-finite clock ends any session as Exception. If the wheel is already closed,
            // Close changes nothing and returns Idle.
            if (double.IsNaN(input.Now) || double.IsInfinity(input.Now)) return Close(WheelExit.Exception);

            if (Phase == WheelPhase.Closed)
            {
                // Stops a key still held from the last session, for example after choosing by
                // click, from immediately starting a new one.
                if (needRelease)
                {
                    if (!input.KeyHeld) needRelease = false;
                    return WheelStep.Idle;
                }
                // These guards only block starting a session. Once Pending or Open, Reason checks
                // them every frame instead.
                if (input.Disabled || input.Blocked || input.DialogueOpen || input.PlayerDead || input.FocusLost) return WheelStep.Idle;
                if (input.KeyHeld)
                {
                    Phase = WheelPhase.Pending;
                    pressedAt = input.Now;
                    Hover = WheelHit.Outside;
                }
                return WheelStep.Idle;
            }

            // Runs before the phase checks, so an interruption wins over opening or choosing in
            // the same frame.
            WheelExit reason = Reason(in input);
            if (reason != WheelExit.None) return Close(reason);

            if (Phase == WheelPhase.Pending)
            {
                // A release before the open delay ends as Tap. This lets a caller treat a short
                // press as an ordinary command.
                if (!input.KeyHeld) return Close(WheelExit.Tap);
                // If the time stepped backwards, the hold timer restarts from the new time.
                if (input.Now < pressedAt)
                {
                    pressedAt = input.Now;                                          // the clock stepped back
                    return WheelStep.Idle;
                }
                if (input.Now - pressedAt >= OpenSeconds)
                {
                    Phase = WheelPhase.Open;
                    Opens++;
                    Hover = input.Hover;
                    return new WheelStep(true, WheelExit.None, WheelHit.Outside);
                }
                return WheelStep.Idle;
            }

            // Open: a click or a release over a slot chooses it.
            Hover = input.Hover;
            // A click chooses even while the key is still held. Centre counts as a slot here
            // because only Outside is excluded.
            if (input.Click && input.Hover.Kind != WheelHitKind.Outside) return Close(WheelExit.Chosen, input.Hover);
            if (!input.KeyHeld)
            {
                // Releasing over nothing closes as Released with no choice. Releasing over a slot
                // chooses it.
                return input.Hover.Kind == WheelHitKind.Outside
                    ? Close(WheelExit.Released)
                    : Close(WheelExit.Chosen, input.Hover);
            }
            return WheelStep.Idle;
        }

        /// <summary>
        /// Checks run in priority order: if the player is dead and Escape is pressed in the same
        /// frame, the exit is PlayerDead.
        /// </summary>
        static WheelExit Reason(in WheelInput i)
        {
            return i.Disabled ? WheelExit.Disabled
                : i.PlayerDead ? WheelExit.PlayerDead
                : i.NpcGone ? WheelExit.NpcGone
                : i.FocusLost ? WheelExit.FocusLost
                : i.DialogueOpen ? WheelExit.DialogueOpened
                : i.Blocked ? WheelExit.Blocked
                : i.Escape ? WheelExit.Escape
                : i.NpcTooFar ? WheelExit.TooFar
                : WheelExit.None;
        }

        /// <summary>
        /// Does nothing on a closed wheel, so a repeat call keeps the first LastExit. Any chosen
        /// value is dropped unless the reason is Chosen.
        /// </summary>
        public WheelStep Close(WheelExit reason, WheelHit chosen = default(WheelHit))
        {
            if (Phase == WheelPhase.Closed) return WheelStep.Idle;
            Phase = WheelPhase.Closed;
            Hover = WheelHit.Outside;
            LastExit = reason;
            needRelease = true;
            return new WheelStep(false, reason, reason == WheelExit.Chosen ? chosen : WheelHit.Outside);
        }

        /// <summary>Runs an operation; a throw closes the session and gives false.</summary>
        public bool Guarded(Action operation)
        {
            // Catches every exception type. A session that is already closed stays as it was, and
            // the call still returns false.
            try { operation(); return true; }
            catch (Exception) { Close(WheelExit.Exception); return false; }
        }
    }
}
