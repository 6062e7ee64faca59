using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A position in world coordinates, free of Unity's Vector3.</summary>
    public readonly struct PortalPoint
    {
        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public PortalPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// NaN or an infinite coordinate in any axis makes the point unusable for distance checks.
        /// </summary>
        public bool Finite => !float.IsNaN(X) && !float.IsInfinity(X)
                              && !float.IsNaN(Y) && !float.IsInfinity(Y)
                              && !float.IsNaN(Z) && !float.IsInfinity(Z);

        public static float Distance(PortalPoint a, PortalPoint b)
        {
            // A non-finite point is infinitely far, so "within N" checks fail and "farther than N"
            // checks pass.
            if (!a.Finite || !b.Finite) return float.PositiveInfinity;
            // Squares are taken in double so large coordinates cannot overflow float. Example:
            // (3,4,0) to (0,0,0) gives 5.
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>Where a followed NPC stands once it comes out of the portal's exit.</summary>
    public static class PortalGeometry
    {
        /// <summary>
        /// Dungeon doors land the NPC beside the exit and ignore ExitDistance; other portals place
        /// it ExitDistance out from the exit along ExitYaw.
        /// </summary>
        public static PortalPoint NpcLanding(in PortalResolved portal)
        {
            float x, y, z;
            if (portal.Kind == PortalKind.DungeonDoor)
            {
                PortalFollowRules.NpcBesideLanding(
                    portal.Exit.X, portal.Exit.Y, portal.Exit.Z, portal.ExitYaw,
                    out x, out y, out z);
            }
            else
            {
                PortalFollowRules.NpcExitPoint(
                    portal.Exit.X, portal.Exit.Y, portal.Exit.Z, portal.ExitYaw,
                    portal.ExitDistance, out x, out y, out z);
            }
            return new PortalPoint(x, y, z);
        }
    }

    /// <summary>A departure the Host observed, with the resolved portal.</summary>
    public readonly struct PortalCrossing
    {
        public long Id { get; }
        public PortalPoint Departure { get; }
        public PortalResolved Portal { get; }

        public PortalCrossing(long id, PortalPoint departure, PortalResolved portal)
        {
            Id = id;
            Departure = departure;
            Portal = portal;
        }
    }

    /// <summary>
    /// The result of driving the portal-follow event for one frame. Handled=true means
    /// the director moved or held the NPC this frame.
    /// </summary>
    public readonly struct PortalDrive
    {
        public bool Handled { get; }
        public PortalFollowOutcome Outcome { get; }
        public PortalFollowReason Reason { get; }

        public PortalDrive(bool handled, PortalFollowOutcome outcome,
            PortalFollowReason reason = PortalFollowReason.None)
        {
            Handled = handled;
            Outcome = outcome;
            Reason = reason;
        }
    }

    /// <summary>
    /// Whole portal-following client for one Executor: detects the Commander's
    /// teleports, collects their facts, decides through the pure rules and drives the
    /// Host. It never reads Unity itself.
    /// </summary>
    public sealed class PortalFollowDirector
    {
        /// <summary>
        /// Reported as CommanderToExit when the exit or the commander is unknown. It is kept finite
        /// so it can be compared like any other distance.
        /// </summary>
        private const float UnknownDistance = 1e9f;

        private readonly IPortalFollowHost host;

        // Commander observation state.
        private bool havePrevious;
        private bool previousTeleporting;
        private PortalPoint previousPosition;
        private float previousTime;

        // Last teleport edge seen.
        private float lastEdgeAt = float.NegativeInfinity;

        // Cooldown after a crossing (~3 s) and a brief guard to hold still at the exit.
        private float quietUntil = float.NegativeInfinity;
        private float holdUntil = float.NegativeInfinity;
        private PortalPoint holdExit;

        // The event in flight.
        private bool active;
        /// <summary>
        /// True only for events started by a teleport edge. Events started by a bare jump never see
        /// an open window.
        /// </summary>
        private bool windowEverOpen;
        private long id;
        private long commandToken;
        private PortalPoint departure;
        private PortalResolved resolved;
        private float startedAt;
        private float npcToCommander;
        private float exitWait;
        private float dangerSeconds;

        // Heavy facts cached between frames.
        private float slowAt = float.NegativeInfinity;
        private bool pathOk = true;
        private bool cargoOk = true;
        private string cargoItem = "";
        private bool survives;
        private bool exitLoaded;
        private int attempts;

        public PortalFollowDirector(IPortalFollowHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>Whether an event is waiting at or approaching the portal.</summary>
        public bool Active => active;

        /// <summary>The portal under evaluation/traversal of the current event.</summary>
        public PortalKind Kind => resolved.Kind;

        /// <summary>
        /// Level whenever the exit is unknown. Only dungeon doors pass their exit height; other
        /// portals pass NaN.
        /// </summary>
        public PortalDirection Direction =>
            resolved.ExitKnown && PortalFollowRules.DirectionOf(
                departure.Y, resolved.Kind == PortalKind.DungeonDoor ? resolved.Exit.Y : float.NaN)
                    is var raw ? raw : PortalDirection.Level;

        public PortalFollowOutcome LastOutcome { get; private set; }
        public PortalFollowReason LastReason { get; private set; }

        public int Crossings { get; private set; }
        public int Refusals { get; private set; }
        public int IgnoredEvents { get; private set; }

        /// <summary>
        /// Reads the commander's state for this frame, starts a follow event on a
        /// teleport or jump, and steps the event in flight.
        /// </summary>
        public void Observe()
        {
            float now = host.Time;

            // Forgetting the last position means the commander's reappearance is not read as a
            // jump. An event in flight is still evaluated, without moving the NPC, so it can
            // close.
            if (!host.CommanderPresent)
            {
                havePrevious = false;
                if (active)
                {
                    Step(0f, drive: false);
                }
                return;
            }

            PortalPoint position = host.CommanderPosition;
            bool teleporting = host.CommanderTeleporting;

            if (havePrevious)
            {
                // Rising edge of the teleport flag: the commander is still standing at the portal.
                bool rise = teleporting && !previousTeleporting;
                bool jumped = PortalFollowRules.IsCommanderJump(
                    PortalPoint.Distance(position, previousPosition), now - previousTime);
                // A jump within 5 s of an edge is that teleport's arrival, not a new event.
                bool recentEdge = jumped && (now - lastEdgeAt <= 5f);

                if (active)
                {
                    // An event is in flight: new edges and jumps are only counted.
                    if (rise || (jumped && !windowEverOpen && !recentEdge))
                    {
                        IgnoredEvents++;
                    }
                }
                else if (now < quietUntil)
                {
                    // For 3 s after a crossing, fresh edges and jumps are counted but start
                    // nothing.
                    if (rise || (jumped && !recentEdge))
                    {
                        IgnoredEvents++;
                    }
                }
                else if (rise)
                {
                    // Searched at the current position because the edge fires before the commander
                    // moves.
                    Begin(position, byEdge: true);
                }
                else if (jumped && !recentEdge)
                {
                    // No edge reached the commander: search at its previous place.
                    Begin(previousPosition, byEdge: false);
                }

                // Recorded even when the edge was ignored or Begin declined, so the jump that
                // follows is still matched to it.
                if (rise)
                {
                    lastEdgeAt = now;
                }
            }

            // Updated only after the checks above, which need the old position and time.
            previousPosition = position;
            previousTime = now;
            previousTeleporting = teleporting;
            havePrevious = true;

            // A just-started event gets its first evaluation in the same frame.
            if (active)
            {
                Step(0f, drive: false);
            }
        }

        private void Begin(PortalPoint where, bool byEdge)
        {
            // Declines silently; the edge is still recorded by the caller.
            if (!host.Executor || !host.FollowMode || !where.Finite)
            {
                return;
            }

            active = true;
            windowEverOpen = byEdge;
            startedAt = host.Time;
            id = host.NewEventId();
            // Snapshot compared against the host's token on each evaluation to detect a new
            // command.
            commandToken = host.CommandToken;
            departure = where;
            resolved = host.ResolvePortal(where);

            // Fixed at the event's start; later movement does not change it.
            npcToCommander = PortalPoint.Distance(host.NpcPosition, where);
            exitWait = 0f;
            dangerSeconds = 0f;
            attempts = 0;
            slowAt = float.NegativeInfinity;
            pathOk = true;
            cargoOk = true;
            cargoItem = "";
            // Evaluated once per event; false whenever the exit is unknown.
            survives = resolved.ExitKnown && host.NpcSurvivesJump(resolved.Exit);
            exitLoaded = false;

            LastOutcome = PortalFollowOutcome.Walk;
            LastReason = PortalFollowReason.None;
        }

        /// <summary>
        /// The entry point of the portal the current follow event targets, while one is
        /// in flight.
        /// </summary>
        public bool TryCombatAnchor(out PortalPoint entry)
        {
            // Entry is written even when idle; only the return value says whether it is
            // meaningful.
            entry = departure;
            return active && departure.Finite;
        }

        /// <summary>A new command cancels the event in flight.</summary>
        public void Cancel()
        {
            // Nothing to cancel when idle. A cancel is not counted as a refusal.
            if (!active)
            {
                return;
            }
            var verdict = new PortalFollowVerdict(
                PortalFollowOutcome.Cancelled, PortalFollowReason.NewCommand);
            Finish(verdict, crossed: false);
        }

        /// <summary>
        /// Drives the current event for this frame. Called by the executor while no
        /// other movement module owns the NPC.
        /// </summary>
        public PortalDrive Drive(float dt)
        {
            if (active)
            {
                return Step(dt, drive: true);
            }

            // Stillness at the exit after a crossing.
            if (host.Time < holdUntil && host.CommanderPresent
                && PortalPoint.Distance(host.CommanderPosition, holdExit) > 12f)
            {
                host.Hold();
                return new PortalDrive(true, PortalFollowOutcome.None, PortalFollowReason.None);
            }

            // Handled=false lets other movement modules take the NPC.
            return new PortalDrive(false, PortalFollowOutcome.None, PortalFollowReason.None);
        }

        /// <summary>
        /// Whether the departed portal's window is still open now, with the seconds left:
        /// the commander must still stand at the departure point.
        /// </summary>
        private bool WindowOpenNow(float now, out float remaining)
        {
            remaining = 0f;
            // Jump-started events and absent commanders never have an open window.
            if (!windowEverOpen || !host.CommanderPresent)
            {
                return false;
            }
            // Moving more than 3 units from the departure point closes the window.
            if (PortalPoint.Distance(host.CommanderPosition, departure) > 3f)
            {
                return false;
            }
            // The window is 1.9 s from the event's start, clamped at 0. Example: 0.5 s in leaves
            // 1.4 s; at 2.5 s it is still reported open with 0 left while the commander stays put.
            remaining = Math.Max(0f, 1.9f - (now - startedAt));
            return true;
        }

        private PortalFollowFacts BuildFacts(float now, bool fresh, out PortalPoint entry)
        {
            entry = departure;
            bool windowOpen = WindowOpenNow(now, out float remaining);

            float toEntry = PortalPoint.Distance(host.NpcPosition, departure);

            // Heavy facts are computed on the event's first reading, on a fresh request
            // and at most a few times a second afterwards.
            if (fresh || now - slowAt >= 0.25f)
            {
                // slowAt starts at negative infinity in Begin, so the first reading always
                // computes. After that, 0.25 s between readings means at most 4 per second.
                slowAt = now;
                // Within 4 units of the entry no path query is made.
                pathOk = toEntry <= 4f || host.HavePath(departure);

                // Dungeon doors skip the cargo check. For portals, the blocking item's name is
                // kept for the refusal text.
                cargoOk = resolved.Kind == PortalKind.DungeonDoor
                          || !host.FindBlockingItem(resolved.AllowAllItems, out cargoItem);

                exitLoaded = resolved.ExitKnown && host.ExitLoaded(resolved.Exit);
            }

            // Read every frame, not cached, so a block shows up immediately.
            host.WorldBlocks(resolved.Kind, departure, out bool portalsBlocked, out bool bossBlocked);

            // PathExists combines the cached path result with the live PathBlocked flag.
            return new PortalFollowFacts
            {
                Executor = host.Executor,
                FollowMode = host.FollowMode,
                CommandChanged = host.CommandToken != commandToken,
                CommanderAlive = host.CommanderPresent && host.CommanderAlive,
                Danger = host.Danger,
                PortalKnown = resolved.PortalKnown,
                ExitKnown = resolved.ExitKnown,
                Kind = resolved.Kind,
                ExitMustBeLoaded = resolved.Kind == PortalKind.DungeonDoor,
                WorldBlocksPortals = portalsBlocked,
                BossBlocksPortals = bossBlocked,
                NpcToCommanderAtEvent = npcToCommander,
                EventAge = Math.Max(0f, now - startedAt),
                WindowOpen = windowOpen,
                WindowRemaining = remaining,
                NpcSurvivesJump = survives,
                NpcToEntry = toEntry,
                ApproachSpeed = host.ApproachSpeed,
                PathExists = pathOk && !host.PathBlocked,
                CargoTeleportable = cargoOk,
                BlockingItem = cargoItem,
                ExitLoaded = exitLoaded,
                ExitWaitSeconds = exitWait,
                CommanderToExit = resolved.ExitKnown && host.CommanderPresent
                    ? PortalPoint.Distance(host.CommanderPosition, resolved.Exit)
                    : UnknownDistance,
                SecondsSinceLastTransit = host.SecondsSinceLastTransit,
                Attempts = attempts,
                TransitInProgress = host.TransitInProgress,
            };
        }

        /// <summary>
        /// dt is 0 and drive is false when called from Observe. Time-based counters below therefore
        /// grow only on driven frames.
        /// </summary>
        private PortalDrive Step(float dt, bool drive)
        {
            if (!active)
            {
                return new PortalDrive(false, PortalFollowOutcome.None, PortalFollowReason.None);
            }

            float now = host.Time;
            PortalFollowFacts facts = BuildFacts(now, fresh: false, out PortalPoint entry);
            var verdict = PortalFollowRules.Evaluate(in facts);

            // A transit decision is re-evaluated once with facts read this very frame
            // before the NPC is carried in.
            if (verdict.Outcome == PortalFollowOutcome.Transit && drive)
            {
                facts = BuildFacts(now, fresh: true, out entry);
                verdict = PortalFollowRules.Evaluate(in facts);
            }

            // An event that expired while danger kept deferring it is reported as
            // refused for danger.
            if (verdict.Outcome == PortalFollowOutcome.Refused
                && verdict.Reason == PortalFollowReason.EventExpired
                && dangerSeconds >= 1f)
            {
                verdict = new PortalFollowVerdict(
                    PortalFollowOutcome.Refused, PortalFollowReason.Danger);
            }

            LastOutcome = verdict.Outcome;
            LastReason = verdict.Reason;

            switch (verdict.Outcome)
            {
                case PortalFollowOutcome.Refused:
                case PortalFollowOutcome.Cancelled:
                    Finish(verdict, crossed: false);
                    // Refusal and cancel both close the event; only Refused raises the refusal
                    // count.
                    return new PortalDrive(false, verdict.Outcome, verdict.Reason);

                case PortalFollowOutcome.Deferred:
                    // Deferred leaves the NPC to other modules while still accumulating danger
                    // time.
                    dangerSeconds += dt;
                    return new PortalDrive(false, verdict.Outcome, verdict.Reason);

                case PortalFollowOutcome.Walk:
                    if (drive)
                    {
                        host.Walk(dt, departure);
                    }
                    // Reported as handled only when the NPC was actually walked.
                    return new PortalDrive(drive, verdict.Outcome, PortalFollowReason.None);

                case PortalFollowOutcome.WaitExit:
                    if (!drive)
                    {
                        return new PortalDrive(false, verdict.Outcome, PortalFollowReason.None);
                    }
                    // Exit waiting time grows only on driven frames, while the NPC is held.
                    exitWait += dt;
                    host.Hold();
                    return new PortalDrive(true, verdict.Outcome, PortalFollowReason.None);

                case PortalFollowOutcome.Transit:
                    if (!drive)
                    {
                        // Not driven this frame: the event stays in flight.
                        return new PortalDrive(false, verdict.Outcome, PortalFollowReason.None);
                    }

                    // Counted before Commit, so a failed attempt is counted too.
                    attempts++;
                    var crossing = new PortalCrossing(id, departure, resolved);
                    // A failed commit ends the event as a refusal; it is not retried.
                    if (host.Commit(in crossing))
                    {
                        Crossings++;
                        Finish(verdict, crossed: true);
                    }
                    else
                    {
                        var refused = new PortalFollowVerdict(
                            PortalFollowOutcome.Refused, PortalFollowReason.CrossingFailed);
                        LastOutcome = refused.Outcome;
                        LastReason = refused.Reason;
                        Finish(refused, crossed: false);
                        return new PortalDrive(false, refused.Outcome, refused.Reason);
                    }
                    return new PortalDrive(true, PortalFollowOutcome.Transit, PortalFollowReason.None);

                default:
                    return new PortalDrive(false, verdict.Outcome, verdict.Reason);
            }
        }

        private void Finish(PortalFollowVerdict verdict, bool crossed)
        {
            // Captured before any state changes so the host gets this event's id, departure and
            // portal.
            var closed = new PortalCrossing(id, departure, resolved);
            active = false;
            if (crossed)
            {
                // The quiet period (3 s) ends 1 s before the exit hold (4 s).
                quietUntil = host.Time + 3f;
                holdUntil = host.Time + 4f;
                holdExit = resolved.Exit;
            }
            // Cancelled and other outcomes do not count as refusals.
            if (verdict.Outcome == PortalFollowOutcome.Refused)
            {
                Refusals++;
            }
            LastOutcome = verdict.Outcome;
            LastReason = verdict.Reason;
            // The host is told last, after Active is already false and the counters are updated.
            host.Ended(in closed, verdict, crossed);
        }
    }
}
