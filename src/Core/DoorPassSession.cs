namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>A door the companion opened for a crossing is closed again afterwards,
/// and one already open is left open.</summary>
public sealed class DoorPassSession {
    private float startedAt;
    private float lastRequest;
    private float settleUntil;
    private float passStarted;
    private float clearStarted;
    private float closeAt;
    private float lastTick;
    private float approachStart;
    private float approachCheckAt;
    private float approachCheckDistance;

    public DoorPassPhase Phase { get; private set; }
    public int OpenRequests { get; private set; }
    public bool OpenedByUs { get; private set; }
    public bool CloseRequested { get; private set; }
    public bool Closed { get; private set; }

    /// <summary>A door opened by us was not closed again.</summary>
    public bool LeftOpen { get; private set; }

    public bool Active => Phase is DoorPassPhase.Approaching or DoorPassPhase.Opening
        or DoorPassPhase.Settling or DoorPassPhase.Passing or DoorPassPhase.Clearing
        or DoorPassPhase.Closing;

    public bool Ended => Phase is DoorPassPhase.Done or DoorPassPhase.Refused
        or DoorPassPhase.TimedOut or DoorPassPhase.Aborted;

    public void Reset() {
        Phase = DoorPassPhase.Idle;
        OpenRequests = 0;
        OpenedByUs = CloseRequested = Closed = LeftOpen = false;
        startedAt = lastRequest = settleUntil = passStarted = clearStarted = 0f;
        closeAt = lastTick = approachStart = approachCheckAt = 0f;
        // -1 marks that the approach has no distance baseline yet.
        approachCheckDistance = -1f;
    }

    /// <summary>False while a pass is already running.</summary>
    public bool Begin(float now, bool approach = false) {
        // A non-finite time is also refused. With approach the companion walks to the door first;
        // otherwise opening starts at once.
        if (!DoorPassRules.Finite(now) || Active) {
            return false;
        }

        Reset();
        Phase = approach ? DoorPassPhase.Approaching : DoorPassPhase.Opening;
        startedAt = lastTick = approachStart = approachCheckAt = now;
        return true;
    }

    /// <summary>
    /// Stale means active with no Step for more than 1 s, or a clock earlier than the last Step.
    /// </summary>
    public bool IsStale(float now) =>
        Active && DoorPassRules.Finite(now)
        && (now - lastTick > DoorPassRules.StaleSeconds || now < lastTick);

    public void Abort() {
        if (Active) {
            LeftOpen = OpenedByUs && !Closed;
            Phase = DoorPassPhase.Aborted;
        }
    }

    /// <summary>
    /// Call once per tick. 40 s caps the whole episode, and a clock earlier than the start also
    /// ends it. NoteOpen runs before the timeout and threat exits, so a door we asked to open that
    /// now stands open counts as ours in LeftOpen.
    /// </summary>
    public DoorPassStep Step(DoorPassFrame f) {
        DoorPassStep step = new DoorPassStep { Action = DoorPassAction.None, Phase = Phase };

        if (!Active) {
            return step;
        }

        if (!DoorPassRules.Finite(f.Now)) {
            Abort();
            return Result(DoorPassAction.None);
        }

        lastTick = f.Now;

        if (f.Now < startedAt || f.Now - startedAt > DoorPassRules.EpisodeSeconds) {
            NoteOpen(f);
            LeftOpen = OpenedByUs && !Closed;
            Phase = DoorPassPhase.TimedOut;
            return Result(DoorPassAction.None);
        }

        if (f.Threat) {
            NoteOpen(f);
            Abort();
            return Result(DoorPassAction.None);
        }

        switch (Phase) {
            case DoorPassPhase.Approaching: {
                // Arrived means within 1.3 m of the front point and on the near side within 2.2 m
                // of the plane. A door found open skips the rest of the approach.
                bool inFront = DoorPassRules.Finite(f.FrontDistance)
                    && f.FrontDistance <= DoorPassRules.ApproachArriveMeters
                    && DoorPassRules.Finite(f.NpcPlane)&& f.NpcPlane > 0f && f.NpcPlane <= DoorPassRules.MaxPlaneMeters;
                if (inFront || f.StateOpen) {
                    Phase = DoorPassPhase.Opening;
                } else {
                    // A 12 s budget ends the approach. Nothing was opened yet, so LeftOpen stays
                    // false.
                    if (f.Now - approachStart > DoorPassRules.ApproachBudgetSeconds) {
                        Phase = DoorPassPhase.TimedOut;
                        return Result(DoorPassAction.None);
                    }

                    // The first reading sets the baseline. An unreadable distance becomes
                    // MaxValue, so any later real reading counts as progress. Every 3 s the
                    // companion must gain 0.5 m, so 6.0 m must drop to 5.5 m or less.
                    if (approachCheckDistance < 0f) {
                        approachCheckDistance = DoorPassRules.Finite(f.FrontDistance)
                            ? f.FrontDistance
                            : float.MaxValue;
                        approachCheckAt = f.Now;
                    } else if (f.Now - approachCheckAt >= DoorPassRules.ApproachProgressSeconds) {
                        if (!DoorPassRules.Finite(f.FrontDistance)
                            || !(f.FrontDistance <= approachCheckDistance
                                - DoorPassRules.ApproachProgressMeters)) {
                            Phase = DoorPassPhase.TimedOut;
                            return Result(DoorPassAction.None);
                        }
                        approachCheckDistance = f.FrontDistance;
                        approachCheckAt = f.Now;
                    }

                    return Result(DoorPassAction.Approach);
                }
                // Arrival falls straight into Opening on the same tick.
                goto case DoorPassPhase.Opening;
            }

            case DoorPassPhase.Opening: {
                if (f.StateOpen) {
                    // An open door counts as ours only if we sent a request, and one that was
                    // already open is left open.
                    OpenedByUs = OpenRequests > 0;
                    settleUntil = f.Now + DoorPassRules.SwingSettleSeconds;
                    Phase = DoorPassPhase.Settling;
                    return Result(DoorPassAction.None);
                }

                // The first request goes out at once, and a second follows after 1.5 s if the door
                // has not opened. After two unanswered requests the pass is Refused.
                if (OpenRequests == 0 || f.Now - lastRequest >= DoorPassRules.OpenConfirmSeconds) {
                    if (OpenRequests >= DoorPassRules.MaxOpenRequests) {
                        Phase = DoorPassPhase.Refused;
                        return Result(DoorPassAction.None);
                    }
                    OpenRequests++;
                    lastRequest = f.Now;
                    return Result(DoorPassAction.RequestOpen);
                }

                return Result(DoorPassAction.None);
            }

            case DoorPassPhase.Settling: {
                // Gives the door 1 s to swing before walking through.
                if (f.Now < settleUntil) {
                    return Result(DoorPassAction.None);
                }

                Phase = DoorPassPhase.Passing;
                passStarted = f.Now;
                goto case DoorPassPhase.Passing;
            }

            case DoorPassPhase.Passing: {
                // A door that shut mid-pass is reopened, with lastRequest backdated so the request
                // goes out this tick, unless both requests are used up.
                if (!f.StateOpen) {
                    if (OpenRequests >= DoorPassRules.MaxOpenRequests) {
                        Phase = DoorPassPhase.Refused;
                        return Result(DoorPassAction.None);
                    }
                    Phase = DoorPassPhase.Opening;
                    lastRequest = f.Now - DoorPassRules.OpenConfirmSeconds;
                    goto case DoorPassPhase.Opening;
                }

                // Pass only to the far side.
                if (DoorPassRules.Finite(f.NpcPlane) && f.NpcPlane <= -DoorPassRules.PassClearMeters) {
                    Phase = DoorPassPhase.Clearing;
                    clearStarted = f.Now;
                } else {
                    // Six seconds of steering to get 1.6 m past the plane, then the pass times out
                    // with our door recorded as left open.
                    if (f.Now - passStarted > DoorPassRules.PassBudgetSeconds) {
                        LeftOpen = OpenedByUs && !Closed;
                        Phase = DoorPassPhase.TimedOut;
                        return Result(DoorPassAction.None);
                    }
                    return Result(DoorPassAction.Steer);
                }

                goto case DoorPassPhase.Clearing;
            }

            case DoorPassPhase.Clearing: {
                // Beyond 3.2 m the door is out of reach, so closing is skipped and the door left
                // open. Closable is combined with StateOpen so a door that already shut is not
                // closed again.
                bool near = DoorPassRules.Finite(f.NpcDistance)
                    && f.NpcDistance <= DoorPassRules.CloseReachMeters;
                CloseDecision decision = near ? DoorPassRules.DecideClose(
                    OpenedByUs, f.Closable && f.StateOpen, CloseRequested, f.CommanderPresent,
                    f.CommanderPlane, f.CommanderDistance, f.OccupantNearDoor,
                    f.Now - clearStarted) : CloseDecision.Skip;
                if (decision == CloseDecision.Wait) {
                    return Result(DoorPassAction.None);
                }

                if (decision == CloseDecision.Close) {
                    CloseRequested = true;
                    closeAt = f.Now;
                    Phase = DoorPassPhase.Closing;
                    return Result(DoorPassAction.RequestClose);
                }

                LeftOpen = OpenedByUs && !Closed;
                Phase = DoorPassPhase.Done;
                return Result(DoorPassAction.None);
            }

            case DoorPassPhase.Closing: {
                if (!f.StateOpen) {
                    Closed = true;
                    Phase = DoorPassPhase.Done;
                    return Result(DoorPassAction.None);
                }

                // Gives the door 1.5 s to show it shut, after which it is recorded as left open.
                if (f.Now - closeAt >= DoorPassRules.OpenConfirmSeconds) {
                    LeftOpen = true;
                    Phase = DoorPassPhase.Done;
                    return Result(DoorPassAction.None);
                }

                return Result(DoorPassAction.None);
            }
        }

        return step;
    }

    /// <summary>
    /// Counts the door as ours when we requested it, it is open, and no close was sent.
    /// </summary>
    private void NoteOpen(DoorPassFrame f) {
        if (OpenRequests > 0 && f.StateOpen && !CloseRequested) {
            OpenedByUs = true;
        }
    }

    private DoorPassStep Result(DoorPassAction action) =>
        new DoorPassStep { Action = action, Phase = Phase };
}
