/*
 * Runs the companion's idle behaviour each frame, from deciding whether an idle activity may start
 * through walking, settling, dwelling and finishing it. IdleStep is the entry point: it polls
 * deeds, tracks outside commands, continues an active session, or tries a new start at most every
 * 0.5 s. IdleTryStart gathers an IdleFacts snapshot and lets IdleActivityRules gate and choose.
 * IdleBegin then stores the target and the context fields that IdleContinue later compares
 * against. Each step, IdleContinue builds an IdleProgress, lets idleSession.Step decide whether
 * the session ends, and otherwise hands off to the walking, settling or dwelling handler. Spoken
 * lines go out through IdleSay, which also sets the body's status.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// What the companion does when it has nothing else to do: sit on a seat or by
    /// a fire, glance at something nearby, or say a line to the commander.  This
    /// class gathers the facts for the choice, runs the chosen activity, and
    /// explains waiting states.
    /// </summary>
    public sealed partial class CompanionAI
    {
        #region One frame

        /// <summary>
        /// True means idle code used the body this frame: an active session stepped,
        /// IdleReleaseHold reported a hold, or a start went straight into its first step. False
        /// means idle did nothing. chooserOwns blocks a new start, but a running session still
        /// continues and receives the flag.
        /// </summary>
        private bool IdleStep(float dt, Player commander, bool chooserOwns)
        {
            // Only the owner of a valid network view runs idle. When disabled or not owned, a
            // running session is aborted with the Disabled reason, and idleReleasing is cleared
            // whether or not a session was active.
            if (!IdleSettings.Enabled || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                if (idleSession.Active)
                    IdleAbort(IdleInterrupt.Disabled, Time.timeAsDouble);
                idleReleasing = false;
                return false;
            }

            double now = Time.timeAsDouble;
            try
            {
                // Deeds are polled every owned frame, before the session check and the throttle,
                // so they stay current even when nothing starts.
                IdlePollDeeds(now);

                // A command that is not the companion's own restarts the wait
                // before idle work may begin.
                long command = navigationCommand;
                // Only a change in navigationCommand matters. The companion's own commands, such
                // as idle walks, update idleSeenCommand without restarting the 90 s quiet wait
                // that IdleTryStart checks against idleCommandAt.
                if (command != idleSeenCommand)
                {
                    idleSeenCommand = command;
                    if (!body.IsOwnCommand(command))
                        idleCommandAt = now;
                }

                // A running session takes precedence over the release hold, the chooser flag and
                // the start throttle.
                if (idleSession.Active)
                    return IdleContinue(dt, commander, now, chooserOwns);

                if (IdleReleaseHold(now))
                    return true;
                // Start throttle. With idleNextCheck at 10.5, a frame at 10.2 returns false; the
                // try at 10.5 then moves the next check to 11.0.
                if (chooserOwns || now < idleNextCheck)
                    return false;

                // The next check is set before the try, so a try that returns false still waits
                // 0.5 s. The catch below overrides this with 30 s.
                idleNextCheck = now + 0.5;
                return IdleTryStart(dt, commander, now);
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "idle-error", exception.GetType().Name + ": " + exception.Message);
                // IdleAbort can itself throw. The fallback clears the session directly so the next
                // frame does not continue a half-aborted session.
                try
                {
                    IdleAbort(IdleInterrupt.Gap, now);
                }
                catch (Exception)
                {
                    idleSession.Clear();
                }
                // After an error, no start is tried for 30 s.
                idleNextCheck = now + 30d;
                return false;
            }
        }

        /// <summary>
        /// The commander must be alive, be the local player, and match the ID stored on the body. A
        /// stored ID of zero fails the check. Both the start and progress snapshots rely on this
        /// check.
        /// </summary>
        private bool IdleCommanderOk(Player commander)
        {
            return commander != null
                && !commander.IsDead()
                && commander == Player.m_localPlayer
                && body.Commander != 0L
                && commander.GetPlayerID() == body.Commander;
        }

        /// <summary>
        /// Maps stay mode, follow mode, holdingFollowPosition and ship auto-work onto an idle role.
        /// A None role stops IdleTryStart before any facts are gathered.
        /// </summary>
        private IdleRole IdleRoleNow(Player commander)
        {
            return IdleActivityRules.RoleOf(
                body.Mode == CompanionMode.Stay,
                body.Mode == CompanionMode.Follow,
                holdingFollowPosition,
                AutoWorkOnShip(commander));
        }

        /// <summary>
        /// The Post role measures from the raid post. Other roles measure from the commander when
        /// one is passed, even one that fails IdleCommanderOk, and fall back to the body's own
        /// position.
        /// </summary>
        private Vector3 IdleReferenceFor(IdleRole role, Player commander)
        {
            return role == IdleRole.Post
                ? RaidPostPosition()
                : (commander != null ? commander.transform.position : transform.position);
        }

        /// <summary>
        /// Horizontal distance that ignores height. For (0,5,0) and (3,0,4) it gives sqrt(9+16) =
        /// 5.
        /// </summary>
        private static float IdlePlanar(Vector3 a, Vector3 b)
        {
            float x = a.x - b.x;
            float z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }

        /// <summary>
        /// Rain counts only when weather is wet and the body is not under a roof. Without an EnvMan
        /// instance it is never raining.
        /// </summary>
        private bool IdleRaining()
        {
            if (EnvMan.instance == null || !CompanionWeather.Wet(EnvMan.IsWet()))
                return false;
            return !body.Survival.Environment.UnderRoof;
        }

        /// <summary>
        /// A null commander counts as busy. Any open UI, focused chat, or exception while querying
        /// UI also counts as busy, as do an open plugin panel, attacking, blocking and dodging.
        /// </summary>
        private static bool IdlePlayerBusy(Player commander)
        {
            if (commander == null)
                return true;
            try
            {
                if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                    || TextInput.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                    || UnifiedPopup.IsVisible())
                    return true;
                if (Chat.instance != null && Chat.instance.HasFocus())
                    return true;
            }
            catch (Exception)
            {
                return true;
            }
            return Plugin.Panel != null
                || commander.InAttack()
                || commander.IsBlocking()
                || commander.InDodge();
        }

        /// <summary>Whether another subsystem holds the body.  A sit that idle itself
        /// asked for does not count against an idle sit.</summary>
        private bool IdleOtherHolds(IdleActivity own)
        {
            // Seat and bed holds block every idle activity, including a running idle sit.
            if (body.Seat?.HoldsBody == true || body.BedSleep?.HoldsBody == true)
                return true;
            // The sit subsystem blocks everything except an idle Sit, so an idle sit is not ended
            // by the sit it requested.
            if (body.Sit != null && body.Sit.HoldsBody && own != IdleActivity.Sit)
                return true;
            // Only when judging a start (own is None) in Stay mode do the waiting-seat walk and
            // hold block idle.
            return own == IdleActivity.None && body.Mode == CompanionMode.Stay
                && (waitSeatWalking || waitSeatHeld);
        }

        /// <summary>
        /// AutoWorkOrderOpen runs at most every 0.5 s; between runs, start and progress read the
        /// cached idleOrderOpen.
        /// </summary>
        private void IdleRefreshOrder(double now)
        {
            if (now < idleOrderCheckAt)
                return;
            idleOrderCheckAt = now + 0.5;
            idleOrderOpen = AutoWorkOrderOpen();
        }

        /// <summary>Whether the chooser owns the body, runs a session, or judged
        /// recently that there is a job.</summary>
        private bool IdleChooserHasJob(double now, bool chooserOwns)
        {
            // A last judgement of kind None never counts, whatever its age. A real kind counts
            // only while it is no older than IdleChooserJobFreshSeconds. IdleTryStart passes false
            // for chooserOwns because IdleStep has already rejected that case.
            return chooserOwns || autoSession.Active
                || (autoHaveLast && autoLast.Kind != AutoWorkKind.None
                    && now - autoLastAt <= IdleChooserJobFreshSeconds);
        }
        #endregion

        #region Deciding to start

        private bool IdleTryStart(float dt, Player commander, double now)
        {
            bool commander_ok = IdleCommanderOk(commander);
            IdleRole role = IdleRoleNow(commander);
            // With no role, the quiet and still timers are fed a false sample so they do not carry
            // stale time into a later start.
            if (role == IdleRole.None)
            {
                idleLastBlock = IdleBlock.NoRole;
                idleQuietSeconds = idleQuiet.Update(now, false);
                idleStill.Update(now, false);
                return false;
            }

            EnvMan env = EnvMan.instance;
            IdleRefreshOrder(now);

            // NaN marks an unknown speed when the commander check fails; CommanderMeters uses NaN
            // the same way.
            float commander_speed = commander_ok ? commander.GetVelocity().magnitude : float.NaN;
            Vector3 role_reference = IdleReferenceFor(role, commander);

            // Ready also requires ZNet to report zero peer connections. ChooserAgeSeconds is
            // infinite when the chooser has never judged.
            IdleFacts facts = new IdleFacts
            {
                Now = now,
                Enabled = true,
                Ready = commander_ok && body.StateReady && !body.PersistenceError
                    && !body.Survival.Failed && ZNet.instance != null
                    && ZNet.instance.GetPeerConnections() == 0,
                Role = role,
                ChooserOff = !AutoWorkSettings.Enabled,
                ChooserWorks = IdleChooserHasJob(now, false),
                ChooserReason = autoHaveLast ? autoLast.Reason : AutoWorkReason.None,
                ChooserAgeSeconds = autoHaveLast ? now - autoLastAt : double.PositiveInfinity,
                Danger = AutoWorkDanger(),
                Conversation = Plugin.IsConversationOpenFor(body),
                Held = IdleOtherHolds(IdleActivity.None),
                OrderOpen = idleOrderOpen,

                DayFraction = env != null ? env.GetDayFraction() : float.NaN,
                TimeSkipping = env != null && env.IsTimeSkipping(),
                Raining = IdleRaining(),

                RequiredQuietSeconds = IdleSettings.QuietSeconds,
                DistanceToHome = float.NaN,
                CommanderMeters = commander_ok
                    ? Vector3.Distance(transform.position, commander.transform.position)
                    : float.NaN,
                PlayerBusy = commander_ok && IdlePlayerBusy(commander)
            };

            // Distance from the gather limit's base, when there is one.
            if (GatherLimitRuntime.TryBase(body, out Vector3 centre))
            {
                // HasHome is set only when a gather-limit base exists; otherwise DistanceToHome
                // stays NaN.
                facts.HasHome = true;
                facts.DistanceToHome = IdlePlanar(role_reference, centre);
            }

            // How long the commander has been standing still.
            facts.CommanderStillSeconds = idleStill.Update(
                now, commander_ok && IdleActivityRules.CommanderStill(commander_speed));

            // The quiet timer only accumulates while every other claim on the body is absent and
            // no outside command has come for 90 s. A FollowHold role also needs the commander to
            // have stood still for 10 s.
            bool others_start_first = facts.Ready
                && role != IdleRole.None && !facts.Danger && !facts.Conversation
                && !facts.Held && !facts.OrderOpen
                // No outside command for 90 s.
                && !facts.ChooserWorks && now - idleCommandAt >= 90.0
                && (role != IdleRole.FollowHold
                    || facts.CommanderStillSeconds >= 10f);
            // The quiet total goes into both the facts for the gate and idleQuietSeconds for other
            // readers.
            facts.QuietSeconds = idleQuietSeconds = idleQuiet.Update(now, others_start_first);

            // The gate runs before IdleReadSurroundings, so spots and seats are scanned only after
            // every non-spatial condition passes.
            IdleBlock block = IdleActivityRules.Gate(in facts, idleState);
            idleLastBlock = block;
            if (block != IdleBlock.None)
                return false;

            float radius = IdleSettings.Radius;
            IdleReadSurroundings(ref facts, role_reference, radius, now, commander);

            // Three random values in [0,1]. The same roll goes to Choose and to IdleBegin, whose
            // Look pick uses roll.Pick.
            IdleRoll roll = new IdleRoll(UnityEngine.Random.value, UnityEngine.Random.value,
                UnityEngine.Random.value);
            IdleChoice choice = IdleActivityRules.Choose(in facts, idleState, in roll,
                IdleSettings.ChatChance);
            if (choice.Activity == IdleActivity.None)
            {
                idleLastBlock = IdleBlock.NothingToDo;
                // When nothing is chosen, starts are delayed 45 s, and the reason may still be
                // explained to the commander.
                idleState.DelayStart(now, 45.0);
                // The seat read this round is forgotten.
                seatFinder?.Forget();
                IdleMaybeSayWhy(in facts, now);
                return false;
            }

            // Only a chosen seat keeps the one this round read.
            if (choice.Activity != IdleActivity.Sit || choice.Place != IdleSitPlace.Seat)
                seatFinder?.Forget();
            // If the chosen target cannot be committed, starts wait the same 45 s as an empty
            // choice.
            if (!IdleBegin(choice, in roll, role_reference, radius, role, commander, in facts, now))
            {
                idleState.DelayStart(now, 45.0);
                return false;
            }
            // The first session step runs in the same frame. chooserOwns is false here because
            // IdleStep returns before a start whenever it is true.
            return IdleContinue(dt, commander, now, false);
        }

        /// <summary>Reads what is nearby: look spots, seats, a burning place.  The
        /// seat found here feeds both the decision and the body.</summary>
        private void IdleReadSurroundings(ref IdleFacts f, Vector3 reference,
            float radius, double now, Player commander)
        {
            // IdleSpots is created on first use and reused, refreshed each round around the role
            // reference.
            IdleSpots spots = idleSpots ?? (idleSpots = new IdleSpots(body));
            spots.Refresh(reference, radius, now);

            Vector3 self = transform.position;
            // Look availability is judged from the body's own position, while the spots themselves
            // were gathered around the reference.
            f.LookAvailable = spots.HasLook(self, now);

            // Both flags are cleared first, so the early return below leaves seats and fires
            // unavailable when sitting cannot work.
            f.SeatAvailable = f.FireAvailable = false;
            if (body.Sit == null || !SitSettings.WaitingSeat || !body.SitAnimatorReady)
                return;

            bool commander_ok = IdleCommanderOk(commander);
            Vector3 commander_at = commander_ok ? commander.transform.position : Vector3.zero;

            // A seat within the radius that the commander is not standing next to.
            if (seatFinder == null)
                seatFinder = new CompanionSeats(body);
            // The seat must lie within the radius, measured flat from the reference, and more than
            // 4 m from a valid commander. idleSeat is overwritten only when all three tests pass.
            if (seatFinder.TryChoose(reference, out CompanionSeats.SeatChoice seat)
                && IdleActivityRules.WithinRadius(IdlePlanar(reference, seat.Attach), radius)
                && !(commander_ok && Vector3.Distance(commander_at, seat.Attach) <= 4f))
            {
                f.SeatAvailable = true;
                idleSeat = seat;
            }

            // A burning place within the radius, away from the commander.
            if (spots.TryNearestBurning(reference, out IdleLookTarget fire)
                && IdleActivityRules.WithinRadius(IdlePlanar(reference, fire.Position), radius)
                && !(commander_ok && Vector3.Distance(commander_at, fire.Position) <= 5f))
            {
                // The fire itself is not stored; IdleBegin looks up the nearest burning place
                // again when a fire sit is chosen.
                f.FireAvailable = true;
            }
        }

        /// <summary>Commits to a choice: picks its target, records the start and
        /// begins the session.</summary>
        private bool IdleBegin(IdleChoice choice, in IdleRoll roll, Vector3 reference,
            float radius, IdleRole role, Player commander, in IdleFacts f, double now)
        {
            // Per-session flags are reset before any case can return false, so a failed begin
            // leaves no target flagged.
            idleHaveTarget = false;
            idleSaidLine = false;
            idleSeatedSeen = false;
            idleSeatStalled = false;

            IdleSpots spots = idleSpots;
            switch (choice.Activity)
            {
                case IdleActivity.Sit:
                    if (choice.Place == IdleSitPlace.Seat)
                    {
                        // A seat sit needs both the seat stored by IdleReadSurroundings and a
                        // current choice inside seatFinder.
                        if (!idleSeat.HasValue || seatFinder?.Current == null)
                            return false;
                    }
                    else if (spots == null || !spots.TryNearestBurning(reference, out idleTarget))
                    {
                        return false;
                    }
                    else
                    {
                        idleHaveTarget = true;
                    }
                    break;

                case IdleActivity.Look:
                    // roll.Pick selects among look spots, judged from the body's current position.
                    if (spots == null || !spots.TryPickLook(transform.position, now, roll.Pick,
                        out idleTarget))
                        return false;
                    idleHaveTarget = true;
                    break;

                case IdleActivity.Chat:
                    // Chat needs only a commander object; distance and busy checks were already
                    // applied by the gate and are applied again by progress.
                    if (commander == null)
                        return false;
                    break;

                default:
                    return false;
            }

            // These captured values are the baseline for IdleProgressNow. idleMode drives
            // RoleChanged, idleStamp drives NewCommand, idleReference and idleRadius drive TooFar
            // for Post, and idleCommanderAt drives the commander's step.
            idleRole = role;
            idleMode = body.Mode;
            idleReference = reference;
            idleRadius = radius;
            idleStamp = navigationCommand;
            // Where the commander stood at the start; the body's own spot without one.
            idleCommanderAt = commander != null ? commander.transform.position : transform.position;
            // Seeding idleLastTick with now keeps the first progress check from seeing a gap over
            // 0.75 s.
            idleLastTick = now;
            idleStartReason = f.ChooserOff ? AutoWorkReason.Disabled : f.ChooserReason;
            idleWalk.Reset();

            // The quiet timer gets a true sample at start, and IdleContinue feeds it true each
            // step, so it keeps running during the session.
            idleSession.Begin(choice, now);
            idleState.NoteStarted(choice.Activity, now);
            idleQuietSeconds = idleQuiet.Update(now, true);

            CompanionDiagnostics.Record(body, "idle", "start " + choice
                + " role=" + role + " chooser=" + (f.ChooserOff ? "off"
                    : f.ChooserReason.ToString())
                + " quiet=" + f.QuietSeconds.ToString("0", CultureInfo.InvariantCulture)
                + " s radius=" + radius.ToString("0", CultureInfo.InvariantCulture) + " m"
                + (idleHaveTarget ? " target=" + idleTarget
                    : choice.Activity == IdleActivity.Sit ? " seat=" + (idleSeat.HasValue ? idleSeat.Value.Name : "?") : "")
                + " commander=" + (float.IsNaN(f.CommanderMeters) ? "n/a"
                    : f.CommanderMeters.ToString("0", CultureInfo.InvariantCulture) + " m"));

            // Chat says its own line while dwelling, so only the other activities may add a
            // chooser explanation at start.
            if (choice.Activity != IdleActivity.Chat)
                IdleMaybeSayWhy(in f, now);
            return true;
        }

        /// <summary>Says what most stands between the commander and a good chooser run
        /// — at most once per throttle and only where the player can hear (within 25 m).</summary>
        private void IdleMaybeSayWhy(in IdleFacts f, double now)
        {
            // The negated comparison also rejects a NaN distance. At 30 m or with no valid
            // commander nothing is said; at 20 m the line goes ahead if the throttle allows.
            if (f.ChooserOff || !(f.CommanderMeters <= 25f)
                || f.PlayerBusy || !idleState.CanSayWhy(now))
                return;

            IdleReadProblems();
            // An empty line means nothing was worth saying or the throttle held it back; the note
            // only feeds diagnostics.
            string line = IdleChat.SayWhy(idleState, now, RoutineDayIndex(), f.ChooserReason,
                idleProblems, IdleSettings.WhyIntervalSeconds, AutoText, out string note);
            if (line.Length == 0)
                return;

            IdleSay(line, "why " + note + " (chooser: " + f.ChooserReason
                + (idleProblems.Count > 0
                    ? ", advisor: " + string.Join("+", idleProblems) : "") + ")");
        }

        /// <summary>Which advisor problems are active now.</summary>
        private void IdleReadProblems()
        {
            // The list is rebuilt on each call and stays empty while the work advisor is disabled.
            idleProblems.Clear();
            if (!WorkAdvisorSettings.Enabled)
                return;
            foreach (var entry in advisor.Entries)
                if (entry.Active)
                    idleProblems.Add(entry.Problem);
        }

        /// <summary>The warnings of all active advisor problems, combined.</summary>
        private IdleWarn IdleWarnings()
        {
            // Each active problem contributes its warning flags by bitwise OR, so two problems
            // sharing a flag set it once.
            IdleReadProblems();
            IdleWarn warnings = IdleWarn.None;
            foreach (WorkProblem problem in idleProblems)
                warnings |= IdleTexts.WarnOf(problem);
            return warnings;
        }
        #endregion

        #region While it happens

        private IdleProgress IdleProgressNow(Player commander, double now, bool chooserOwns)
        {
            IdleActivity kind = idleSession.Kind;
            IdleRefreshOrder(now);

            EnvMan env = EnvMan.instance;
            bool commander_ok = IdleCommanderOk(commander);
            float commander_speed = commander_ok ? commander.GetVelocity().magnitude : float.NaN;

            // Post measures from the stored reference, other roles from the commander's current
            // position. NaN results when the commander check fails.
            float role_distance = idleRole == IdleRole.Post
                ? IdlePlanar(transform.position, idleReference)
                : (commander_ok
                    ? IdlePlanar(transform.position, commander.transform.position)
                    : float.NaN);
            float commander_step = commander_ok
                ? IdlePlanar(commander.transform.position, idleCommanderAt)
                : float.NaN;

            bool holding_follow = idleRole == IdleRole.FollowHold;

            // ChooserJob counts only judgements made since this session started. Bedtime defaults
            // to true without an EnvMan. Gap flags more than 0.75 s between ticks. A Chat ends its
            // commander tracking once the commander moves faster than 1.2 or has stepped over 6 m
            // from the starting spot. CommanderGone fires beyond 14 m or when the commander check
            // fails. PlayerBusy matters only for Chat.
            return new IdleProgress
            {
                Now = now,
                Enabled = IdleSettings.Enabled,
                Danger = AutoWorkDanger(),
                Conversation = Plugin.IsConversationOpenFor(body),
                NewCommand = navigationCommand != idleStamp,
                OrderOpen = idleOrderOpen,
                ChooserJob = chooserOwns || autoSession.Active
                    || (autoHaveLast && autoLast.Kind != AutoWorkKind.None && autoLastAt >= idleSession.StartedAt),

                Bedtime = env != null ? IdleActivityRules.Bedtime(env.GetDayFraction(), env.IsTimeSkipping()) : true,
                Raining = IdleRaining(),
                RoleChanged = body.Mode != idleMode,
                Held = IdleOtherHolds(kind),
                Gap = now - idleLastTick > 0.75,

                TooFar = !IdleActivityRules.WithinRadius(role_distance, idleRadius),
                CommanderMoved = (holding_follow && IdleActivityRules.CommanderMoving(commander_speed, commander_step))
                    || ((kind == IdleActivity.Chat) && commander_ok
                        && (commander_speed > 1.2f || commander_step > 6.0f)),
                CommanderGone = !commander_ok
                    || Vector3.Distance(transform.position, commander.transform.position) > 14f,

                PlayerBusy = kind == IdleActivity.Chat && IdlePlayerBusy(commander)
            };
        }

        /// <summary>
        /// Order matters here: the progress snapshot, walk verdict and seat flags must all be
        /// filled in before idleSession.Step judges them, and only then does the phase handler act.
        /// </summary>
        private bool IdleContinue(float dt, Player commander, double now, bool chooserOwns)
        {
            IdleActivity kind = idleSession.Kind;
            IdleSitPlace place = idleSession.Place;
            CompanionSit sit = body.Sit;

            IdleProgress facts = IdleProgressNow(commander, now, chooserOwns);
            bool seat_repath = false;

            // The seat is chosen again each step; losing it while walking stalls
            // the walk.
            if (kind == IdleActivity.Sit && place == IdleSitPlace.Seat && seatFinder != null)
            {
                // The seat is re-chosen from the stored reference every step, so the walk follows
                // a better seat. Losing the seat is only flagged while walking.
                if (seatFinder.TryChoose(idleReference, out CompanionSeats.SeatChoice better))
                {
                    idleSeat = better;
                }
                else if (idleSession.Phase == IdlePhase.Walking)
                {
                    seat_repath = true;
                }
            }

            // Outside the Walking phase these defaults are passed on unchanged, and Arrived and
            // Stalled stay at their snapshot values.
            Vector3 goal = transform.position;
            float stop = 1.0f;
            WorkApproachVerdict approach = WorkApproachVerdict.Arrived;
            bool walking = idleSession.Phase == IdlePhase.Walking;
            if (walking)
            {
                if (kind == IdleActivity.Sit && place == IdleSitPlace.Seat && idleSeat.HasValue)
                {
                    goal = idleSeat.Value.Approach;
                    // A seat walk stops at 0.42 m from the approach point; a chat walk stops 2.3 m
                    // from the commander.
                    stop = 0.42f;
                }
                else if (kind == IdleActivity.Chat && commander != null)
                {
                    goal = commander.transform.position;
                    stop = 2.3f;
                }
                else if (idleHaveTarget)
                {
                    // The approach book is created on first use. For look and fire targets it
                    // supplies the goal and stop distance.
                    idleBook ??= WorkApproachBook.For(body);
                    WorkTarget marker = idleTarget.ToWorkTarget();
                    idleBook.Walk(in marker, false, out goal, out stop, out _);
                }

                float distance = Vector3.Distance(transform.position, goal);
                approach = idleWalk.Update(distance, stop, now);

                // At 1.2 m, a give-up sets idleSeatStalled, so Arrived is true and Stalled false.
                // At 2.0 m, the same give-up gives Arrived false and Stalled true.
                bool seat_walk = kind == IdleActivity.Sit && place == IdleSitPlace.Seat;
                // A seat walk that gives up close to the seat is not a failed
                // wander; the body is close enough to sit from where it rests.
                if (seat_walk && approach == WorkApproachVerdict.GiveUp && distance <= 1.6f)
                    idleSeatStalled = true;
                // A seat walk counts as arrived when the body is within 0.6 m,
                // has stalled within 1.6 m, or the sit has already engaged. Other walks
                // take the approach verdict as it is.
                facts.Arrived = seat_walk
                    ? (distance <= 0.6f
                        || (idleSeatStalled && distance <= 1.6f)
                        || (sit != null && sit.WaitEngaged))
                    : approach == WorkApproachVerdict.Arrived;
                // A give-up only stalls a seat walk beyond 1.6 m. Losing the seat while
                // walking stalls it unless it has already arrived.
                facts.Stalled = (approach == WorkApproachVerdict.GiveUp && !facts.Arrived
                        && (!seat_walk || distance > 1.6f))
                    || (seat_repath && !facts.Arrived);
            }

            if (kind == IdleActivity.Sit && sit != null)
            {
                facts.Seated = sit.WaitSeated;
                if (facts.Seated)
                    idleSeatedSeen = true;
                // StoodUp needs a seated state seen earlier in this session, so a sit that never
                // engaged cannot register as standing up.
                facts.StoodUp = idleSeatedSeen && !sit.WaitSeated && !sit.WaitEngaged;
            }

            IdleEnd verdict = idleSession.Step(in facts);
            // The tick is updated even when the session ends, so the next session's gap check
            // starts from this frame.
            idleLastTick = now;
            idleQuietSeconds = idleQuiet.Update(now, true);
            if (verdict != IdleEnd.None)
            {
                IdleFinish(verdict, now);
                // After a finish, the frame's result comes from IdleReleaseHold rather than from a
                // phase handler.
                return IdleReleaseHold(now);
            }

            switch (idleSession.Phase)
            {
                case IdlePhase.Walking:
                    return IdleWalking(dt, kind, place, goal, stop, now);

                case IdlePhase.Settling:
                    return IdleSettling(kind, place);

                default:
                    return IdleDwelling(kind, place, commander, now);
            }
        }

        private bool IdleWalking(float dt, IdleActivity kind, IdleSitPlace place,
            Vector3 goal, float stop, double now)
        {
            // Idle walks use the non-swimming agent type.
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            body.Status = IdleStatus(kind, place, false);

            bool advanced = Go(dt, goal, stop, false, null, false,
                GaitGoal.Task, false);
            // Walking continues while the step advances or fewer than three path failures have
            // built up; at two failures it still returns true.
            if (advanced || pathFailures < 3)
                return true;

            // Three path failures: stop the body, then end the session.
            Vector3 walk_goal = goal;
            float remaining = Vector3.Distance(transform.position, walk_goal);
            // Navigation state is reset so the next navigation does not inherit this walk's
            // failures or recovery.
            pathFailures = 0;
            retryDelay = 0f;
            moving = false;
            recoveryActive = false;
            navigationFailureReported = false;
            StopMoving();
            // Within 1.6 m of the seat, the walk is kept and idleSeatStalled set, so the next
            // progress step can count it as arrived.
            if (kind == IdleActivity.Sit && place == IdleSitPlace.Seat
                && remaining <= 1.6f)
            {
                // Close enough to the seat: sit from here rather than failing
                // the wander.
                idleSeatStalled = true;
                return true;
            }
            if (kind == IdleActivity.Sit && place == IdleSitPlace.Seat)
            {
                // Refused by the navigator: mark the seat unreachable so the
                // same seat does not win every round.
                seatFinder?.MarkUnreachable();
            }
            // The session is failed before finishing, so IdleFinish sees the Failed state.
            idleSession.Fail();
            IdleFinish(IdleEnd.Failed, now);
            return IdleReleaseHold(now);
        }

        /// <summary>
        /// Each settling step stops movement and repeats the sit request, whatever the activity
        /// kind.
        /// </summary>
        private bool IdleSettling(IdleActivity kind, IdleSitPlace place)
        {
            StopMoving();
            moving = false;
            IdleAskToSit(place);
            body.Status = IdleStatus(kind, place, true);
            return true;
        }

        /// <summary>
        /// Dwelling stops movement every step. A Sit re-sends its request each step, and a Look
        /// turns toward the target only when one was found.
        /// </summary>
        private bool IdleDwelling(IdleActivity kind, IdleSitPlace place,
            Player commander, double now)
        {
            StopMoving();  // dwelling, not walking
            moving = false;

            switch (kind)
            {
                case IdleActivity.Sit:
                    IdleAskToSit(place);
                    break;

                case IdleActivity.Look:
                    // Turn toward the look point.
                    if (idleHaveTarget)
                        body.SitLookToward(idleTarget.Position - transform.position);
                    break;

                case IdleActivity.Chat:
                    // Face the commander and say the line once.
                    if (commander != null)
                        body.SitLookToward(commander.transform.position - transform.position);
                    // idleSaidLine is reset by IdleBegin, so the chat line is said once per
                    // session.
                    if (!idleSaidLine)
                    {
                        idleSaidLine = true;
                        IdleSayChat(now);
                    }
                    break;
            }
            body.Status = IdleStatus(kind, place, true);
            return true;
        }

        /// <summary>One sit request: the chosen seat, or sitting where the body
        /// stands, facing the target when there is one.</summary>
        private void IdleAskToSit(IdleSitPlace place)
        {
            CompanionSit sit = body.Sit;
            if (sit == null)
                return;

            // A stored seat takes precedence; otherwise the body sits where it stands.
            if (place == IdleSitPlace.Seat && idleSeat.HasValue)
            {
                CompanionSeats.SeatChoice chosen = idleSeat.Value;
                sit.RequestSeat(in chosen, true);
                return;
            }

            // The facing is flattened. A leftover under 1 cm (sqrMagnitude of 0.0001) is sent as
            // zero so no direction is forced.
            Vector3 look = idleHaveTarget ? idleTarget.Position - transform.position : Vector3.zero;
            look.y = 0f;
            sit.RequestWait(true, look.sqrMagnitude > 0.0001f ? look.normalized : Vector3.zero);
        }

        /// <summary>The status line for each idle activity, on the way and there;
        /// translations come through AutoText.</summary>
        private string IdleStatus(IdleActivity kind, IdleSitPlace place, bool there)
        {
            // Fire sits and looks use IdleTexts keys. Seat sits prefer the sit's own status line
            // once seated, falling back to fixed texts. Every other kind reads as chat.
            switch (kind)
            {
                case IdleActivity.Sit:
                    if (place == IdleSitPlace.Fire)
                        return IdleTexts.T(there ? "idle.status.fire.sitting" : "idle.status.fire.going", AutoText);
                    if (there)
                    {
                        string line = body.Sit?.StatusLine;
                        return string.IsNullOrEmpty(line)
                            ? SeatLine("survival.seat.waiting", "Присел рядом с местом, жду тебя…", "Sitting by the seat, waiting for you…")
                            : line;
                    }
                    return SeatLine("survival.seat.going", "Иду присесть на место рядом…", "Walking over to sit by the seat…");

                case IdleActivity.Look:
                    // With no target, the look status uses the Station kind.
                    return IdleTexts.T(IdleTexts.LookStatusKey(idleHaveTarget ? idleTarget.Kind : IdleLookKind.Station), AutoText);

                default:
                    return IdleTexts.T("idle.status.chat", AutoText);
            }
        }

        private void IdleSayChat(double now)
        {
            // The context is gathered fresh for each line, and the line is reported only when
            // non-empty.
            IdleChatContext context = IdleChatNow();
            string line = IdleChat.Say(in context, idleState, now,
                UnityEngine.Random.value, IdleSettings.ChatIntervalSeconds,
                AutoText, IdleEnglish(), out string note);
            if (line.Length > 0)
                IdleSay(line, "chat " + note + "; " + context.Describe());
        }

        /// <summary>English unless the companion's language is Russian.</summary>
        private static bool IdleEnglish()
        {
            // Only an exact ordinal match with "ru" selects Russian; any other language code gives
            // English.
            return !string.Equals(CompanionLocalization.CurrentLanguage, "ru", StringComparison.Ordinal);
        }

        /// <summary>The facts the chat lines read: weather, biome, time of day,
        /// warnings and known deeds — gathered fresh per line, never remembered.</summary>
        private IdleChatContext IdleChatNow()
        {
            EnvMan env = EnvMan.instance;
            // Weather stays false when EnvMan is absent or its queries throw.
            bool rain = false, cold = false;
            try
            {
                if (env != null)
                {
                    rain = EnvMan.IsWet();
                    cold = EnvMan.IsCold() || EnvMan.IsFreezing();
                }
            }
            catch (Exception)
            {
            }

            // Biome stays an empty string if finding it throws; IdleBiomes.Of receives it either
            // way.
            string biome = "";
            try
            {
                // The body's base when one stands, else its own place.
                Vector3 where = GatherLimitRuntime.TryBase(body, out Vector3 anchor)
                    ? anchor : transform.position;
                biome = Heightmap.FindBiome(where).ToString();
            }
            catch (Exception)
            {
            }

            return new IdleChatContext
            {
                Day = RoutineDayIndex(),
                Part = IdleTexts.PartOf(env != null ? env.GetDayFraction() : float.NaN),
                RainOutside = rain,
                Cold = cold,
                UnderRoof = body.Survival.Environment.UnderRoof,
                Biome = IdleBiomes.Of(biome),
                Warnings = IdleWarnings(),
                Deeds = idleDeeds
            };
        }

        /// <summary>
        /// Empty text is ignored. idleLastLine and the status are set before telling the commander,
        /// so a failed TellCommander still leaves both and still records the diagnostic.
        /// </summary>
        private void IdleSay(string text, string note)
        {
            if (text.Length == 0)
                return;
            idleLastLine = text;
            body.Status = text;
            try
            {
                body.TellCommander(text);
            }
            catch (Exception)
            {
            }
            CompanionDiagnostics.Record(body, "idle", "said (" + note + "): " + text);
        }
        #endregion
    }
}
