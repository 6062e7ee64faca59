/*
 * Lets the companion ride on the commander's ship: board it, stay on deck, and go ashore when the
 * commander leaves. ShipPassengerDrive is the per-tick entry point. It ends a session when the
 * feature is switched off, and otherwise it continues an active session, starts one when the
 * companion already stands on a usable deck, or asks ShipPassengerConsider whether to start
 * boarding. Each ShipPassengerStep gathers a ShipFrame of facts, lets shipSession decide, then
 * carries the result out through ShipExecute and ShipWalk. ShipPassengerFinish clears the shared
 * ship fields and records the outcome in shipBook. When the commander goes ashore without the
 * companion, ShipPlanExit starts a shore search spread over frames, and ShipExitPlanFinish then
 * picks a bridge or a swim exit.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        // ------------------------------------------------------------------ //
        //  Riding along on the commander's ship: boarding, deck, going ashore //
        // ------------------------------------------------------------------ //

        private bool ShipPassengerDrive(float dt, Player commander)
        {
            // After shipFaulted is set, the ship logic is skipped and the caller gets false, so
            // ordinary behaviour runs instead; true means this tick's movement was handled by the
            // ship code.
            if (shipFaulted) return false;
            try
            {
                if (!ShipPassengerSettings.PassengerEnabled)
                {
                    // Switching the setting off during a trip ends the session as Cancelled, so
                    // the shared ship fields are cleared instead of left pointing at the old ship.
                    if (shipSession.Active) ShipPassengerFinish(ShipEnd.Cancelled, Time.time);
                    return false;
                }
                float now = Time.time;
                Ship commanderShip = commander.GetStandingOnShip();
                // Standing on a ship is checked first; a commander who only controls a ship, such
                // as at the helm, still counts as being on it.
                if (commanderShip == null) commanderShip = commander.GetControlledShip();
                Ship npcShip = body.GetStandingOnShip();
                if (shipSession.Active) return ShipPassengerStep(now, commander, commanderShip, npcShip);
                if (npcShip != null && !body.IsSwimming())
                {
                    // The cached deck result is reused only for the same ship, with its body and
                    // float collider present, and read less than 0.5 s ago. For example, a read at
                    // 10.0 still serves at 10.4, but ShipPrepare runs again at 10.5.
                    bool deckReady = (shipActive == npcShip && shipBodyActive != null && npcShip.m_floatCollider != null && now - shipDeckAt < 0.5f)
                        ? shipDeckOk
                        : ShipPrepare(npcShip, true, commander, now);
                    if (!deckReady)
                    {
                        // With no usable deck, the tick is left to other logic unless the
                        // commander shares this ship. In that case the companion stands still and
                        // shows the aboard status.
                        if (commanderShip != npcShip) return false;
                        StopMoving();
                        body.Status = ShipPassengerText.StatusText(ShipStatus.Aboard, ShipText);
                        return true;
                    }
                    // A session begins here when deck footing is confirmed, or when the commander
                    // is not on this ship, so the step can handle being left behind. Old path
                    // failures are cleared so they do not carry into the session.
                    if (ShipDeckFooting(shipBodyActive) || commanderShip != npcShip)
                    {
                        if (!shipSession.Begin(now, true)) return false;
                        ShipForgetNavigationFailures();
                        return ShipPassengerStep(now, commander, commanderShip, npcShip);
                    }
                }
                // Boarding is only considered when the commander is on a ship, the companion is
                // not swimming, and shipBook's cooldown has run out.
                if (commanderShip == null || body.IsSwimming() || shipBook.CooldownActive(now)) return false;
                return ShipPassengerConsider(now, commander, commanderShip);
            }
            catch (Exception e)
            {
                ShipFault("passenger", e);
                return false;
            }
        }

        /// <summary>Whether to start boarding the commander's ship, looked at twice a second at most.</summary>
        private bool ShipPassengerConsider(float now, Player commander, Ship ship)
        {
            // Throttles evaluation: a call at 10.3 after one at 10.0 returns false without doing
            // anything.
            if (now - shipEvalAt < 0.5f) return false;
            shipEvalAt = now;
            // Without a float collider, a 1 m box at the ship's position stands in for the hull.
            Bounds hull = ship.m_floatCollider != null ? ship.m_floatCollider.bounds : new Bounds(ship.transform.position, Vector3.one);
            Vector3 me = base.transform.position;
            // The point is moved to the hull's centre height so only horizontal distance counts;
            // farther than 24 m from the hull bounds means no boarding.
            if (Mathf.Sqrt(hull.SqrDistance(new Vector3(me.x, hull.center.y, me.z))) > 24f) return false;
            if (!ShipPrepare(ship, false, commander, now)) return false;

            bool busy;
            // The companion counts as busy when swimming, off the ground, attacking, dodging,
            // blocking, staggering, flying, with its inventory locked, or when its evasion reports
            // busy.
            if (!body.IsSwimming() && body.IsOnGround() && !body.InAttack() && !body.InDodge() && !body.IsBlocking()
                && !body.IsStaggering() && !body.IsFlying() && !body.InventoryMutationLocked)
            {
                CompanionEvasion evasion = body.Evasion;
                busy = evasion != null && evasion.Busy;
            }
            else
            {
                busy = true;
            }

            // This path only runs without a session, so NpcAboard and BoardingInProgress are false
            // and CommanderOnShip is true.
            ShipBoardFacts facts = new ShipBoardFacts
            {
                Enabled = true,
                FollowMode = body.Mode == CompanionMode.Follow,
                Danger = ShipDangerNow,
                NpcBusy = busy,
                NpcAboard = false,
                CommanderOnShip = true,
                ShipKnown = shipBodyActive != null,
                CooldownActive = shipBook.CooldownActive(now),
                BoardingInProgress = false,
                ShipSpeed = ShipSpeedOfActive(),
                DeckPointAvailable = shipBoardIndex >= 0
            };
            Vector3 deck = Vector3.zero;
            // When the deck point cannot be placed in world space, distance and height become NaN
            // and DryApproach is false.
            bool deckKnown = shipBoardIndex >= 0 && ShipDeckWorld(shipBoardIndex, out deck);
            facts.DistanceToDeck = deckKnown ? Flat(deck - me).magnitude : float.NaN;
            facts.HeightAboveNpc = deckKnown ? deck.y - me.y : float.NaN;
            facts.DryApproach = deckKnown && ShipPassengerRules.ApproachDry(body.GetStandingOnShip() == ship && !body.IsSwimming(), ShipDrySegment(me, deck, false, false));

            ShipBoardVerdict verdict = ShipPassengerRules.Evaluate(in facts);
            // A swim boarding is tried only for a suitable verdict. Swim means the swim logic took
            // this tick. A reportable refusal is announced, rate-limited by TryAnnounce, and
            // recorded as danger. Any other result falls through to the normal verdict handling.
            if (ShipOverboardRules.BoardSwimCandidate(verdict, facts.DryApproach))
            {
                BoardSwimVerdict swim = ShipBoardSwimTry(now, commander, ship, verdict, facts.DryApproach);
                if (swim == BoardSwimVerdict.Swim) return true;
                if (ShipOverboardRules.BoardSwimReportable(swim))
                {
                    string refusal = ShipOverboardText.BoardRefusalText(swim, ShipText);
                    if (refusal.Length > 0 && shipBook.TryAnnounce(ShipEndOfSwimVerdict(swim), now))
                        ShipAnnounce(refusal, "refused-swim-" + swim);
                    shipBook.RecordDanger(now);
                    return false;
                }
            }

            // The default verdict allows boarding. The anchor is reset and seeded from the current
            // deck and boarding index, and the first step runs at once with npcShip null, because
            // the companion is not yet aboard.
            if (verdict == default)
            {
                if (!shipSession.Begin(now, false)) return false;
                shipBoardAnchor.Clear();
                shipBoardAnchor.Update(shipDeck, shipBoardIndex);
                CompanionDiagnostics.RecordPriority(body, "ship-board", "start; speed=" + F1(facts.ShipSpeed) + "; distance=" + F1(facts.DistanceToDeck)
                    + "; height=" + F1(facts.HeightAboveNpc) + "; onHull=" + (body.GetStandingOnShip() == ship));
                return ShipPassengerStep(now, commander, ship, null);
            }
            // Reportable verdicts get spoken refusal text. A Danger verdict is only recorded. Any
            // other refusal returns false without a note.
            if (ShipPassengerRules.IsReportable(verdict))
            {
                string refusal = ShipPassengerText.RefusalText(verdict, ShipText);
                if (refusal.Length > 0 && shipBook.TryAnnounce(ShipEndOfVerdict(verdict), now))
                    ShipAnnounce(refusal, "refused-" + verdict);
            }
            else if (verdict == ShipBoardVerdict.Danger)
            {
                shipBook.RecordDanger(now);
            }
            return false;
        }

        /// <summary>
        /// Maps a refusal verdict to the ShipEnd key that TryAnnounce uses for rate-limiting:
        /// Cooldown maps to Timeout, ShipTooFast maps to itself, and every other verdict maps to
        /// NoProgress.
        /// </summary>
        private static ShipEnd ShipEndOfVerdict(ShipBoardVerdict verdict)
        {
            switch (verdict)
            {
                case ShipBoardVerdict.Cooldown:
                    return ShipEnd.Timeout;
                case ShipBoardVerdict.ShipTooFast:
                    return ShipEnd.ShipTooFast;
                default:
                    return ShipEnd.NoProgress;
            }
        }

        /// <summary>
        /// Maps a swim refusal to a ShipEnd key for announcement rate-limiting; unlisted verdicts
        /// map to BadFacts.
        /// </summary>
        private static ShipEnd ShipEndOfSwimVerdict(BoardSwimVerdict verdict)
        {
            switch (verdict)
            {
                case BoardSwimVerdict.HostileInWater:
                    return ShipEnd.Danger;
                case BoardSwimVerdict.TooFar:
                    return ShipEnd.CommanderGone;
                case BoardSwimVerdict.TooTired:
                    return ShipEnd.Stale;
                case BoardSwimVerdict.ShipTooFast:
                    return ShipEnd.ShipTooFast;
                default:
                    return ShipEnd.BadFacts;
            }
        }

        /// <summary>
        /// Shows the text as a note for 8 s and as the body status, and logs it. With a dialogue
        /// present, it also records a route-blocked game event. That event's id joins
        /// navigationCommand and a counter raised on each call, so repeated notes get distinct ids.
        /// </summary>
        private void ShipAnnounce(string text, string code)
        {
            shipNote = text;
            shipNoteUntil = Time.time + 8f;
            body.Status = text;
            CompanionDiagnostics.Record(body, "ship-" + code, text);
            CompanionDialogue talk = dialogue;
            if (talk == null) return;
            shipEvents++;
            talk.RecordVerifiedGameEvent("ship:" + navigationCommand + ":" + shipEvents, MemoryGameEvent.RouteBlocked, body.Commander, text);
        }

        /// <summary>
        /// Runs one session step. It returns true when the ship logic claimed this tick, and false
        /// once the session ended without keeping the companion aboard.
        /// </summary>
        private bool ShipPassengerStep(float now, Player commander, Ship commanderShip, Ship npcShip)
        {
            Ship ship = shipActive;
            // The ship or its physics body vanished, so the session is aborted and everything is
            // cleared as ShipGone.
            if (ship == null || shipBodyActive == null)
            {
                shipSession.Abort(ShipEnd.ShipGone);
                ShipPassengerFinish(ShipEnd.ShipGone, now);
                return false;
            }
            Vector3 me = base.transform.position;
            Vector3 cmd = commander.transform.position;
            bool commanderAboard = commanderShip == ship;
            bool npcAboard = npcShip == ship;
            ShipPhase phase = shipSession.Phase;
            bool boarding = phase == ShipPhase.Approaching || phase == ShipPhase.Climbing;
            // The deck is read again every 1 s while aboard and every 0.5 s in the other phases.
            if (now - shipDeckAt >= (phase == ShipPhase.Aboard ? 1f : 0.5f))
                ShipPrepare(ship, npcAboard && !boarding, commander, now);

            Vector3 target = me;
            float targetHeight = 0f;
            float holdDistance = float.NaN;
            if (boarding)
            {
                if (ShipBoardTarget(ship, out Vector3 board))
                {
                    target = board;
                    targetHeight = board.y - me.y;
                }
                else
                {
                    // A NaN target makes ShipWalk stop and ShipSteerPoint pass the point through
                    // unchanged.
                    target = float.NaN * Vector3.one;
                }
            }
            else if (phase == ShipPhase.Disembarking)
            {
                ShipExitKind kind = shipSession.ExitKind;
                // Bridge and swim exits head for the planned target; any other exit heads for the
                // commander's position.
                bool planned = kind == ShipExitKind.Bridge || kind == ShipExitKind.Swim;
                shipExitPoint = planned ? shipExitTarget : cmd;
                int rim = shipExitRim;
                if (planned)
                {
                    // The rim is picked as the deck boundary nearest the exit target, using
                    // ship-local x and z so it follows the hull as the ship turns.
                    Vector3 local = ship.transform.InverseTransformPoint(shipExitTarget);
                    rim = shipDeck.NearestBoundary(local.x, local.z);
                }
                // While aboard, the companion first walks to that rim point, unless it is already
                // within 1 m of it.
                if (npcAboard && rim >= 0 && ShipDeckWorld(rim, out Vector3 rimPoint) && Flat(rimPoint - me).magnitude > 1f)
                    shipExitPoint = rimPoint;
                target = shipExitPoint;
                targetHeight = shipExitPoint.y - me.y;
            }

            Vector3 hold = me;
            // The hold point is where the Steer action walks; with no hold point, holdDistance
            // stays NaN.
            if (shipHoldIndex >= 0 && ShipDeckWorld(shipHoldIndex, out Vector3 holdPoint))
            {
                hold = holdPoint;
                holdDistance = Flat(holdPoint - me).magnitude;
            }
            Bounds hull = ship.m_floatCollider != null ? ship.m_floatCollider.bounds : new Bounds(ship.transform.position, Vector3.one);
            bool commanderDry = commander.IsOnGround() && !commander.IsSwimming() && commanderShip == null;
            bool commanderOnOther = commanderShip != null && commanderShip != ship;
            // Left behind means the session is in the Aboard phase and the companion is on the
            // ship, but the commander is not.
            bool leftBehind = phase == ShipPhase.Aboard && !commanderAboard && npcAboard;

            // A pending shore search is dropped once the companion is no longer left behind;
            // otherwise it advances one slice per tick.
            if (exitPending && !leftBehind) ShipExitSearchCancel();
            else ShipExitSearchTick(now, cmd);

            // Checked at most once a second. The dry line runs to the commander at the lower of
            // the two heights.
            if (leftBehind && now - shipExitAt >= 1f)
            {
                shipExitAt = now;
                shipExitPoint = cmd;
                shipDryExit = ShipDrySegment(me, new Vector3(cmd.x, Mathf.Min(cmd.y, me.y), cmd.z), true, false);
                // No exit plan is needed when a dry line to the commander exists, or when the
                // commander is not on dry land, is on another ship, or is beyond
                // 40 m. Planning is also held back while a search is pending and
                // until 2.5 s have passed since the last plan.
                if (shipDryExit || !commanderDry || commanderOnOther || Flat(cmd - me).magnitude > 40f)
                {
                    shipExitPlan = ShipExitKind.None;
                    ShipExitSearchCancel();
                }
                else if (!exitPending && now - shipExitPlanAt >= 2.5f)
                {
                    shipExitPlanAt = now;
                    ShipPlanExit(now, me, cmd);
                }
            }
            else if (phase == ShipPhase.Aboard && commanderAboard)
            {
                shipExitPlan = ShipExitKind.None;
                // Setting the plan time far in the past lets the next left-behind moment plan at
                // once, without waiting out the 2.5 s.
                shipExitPlanAt = -1000f;
                ShipExitSearchCancel();
            }

            // During boarding, touching the ship counts as aboard only after footing on the deck
            // is confirmed.
            bool standingAboard = npcAboard && (!boarding || ShipDeckFooting(shipBodyActive));
            // Executor needs a valid network view owned here. Any mode other than the default
            // counts as cancelled. NpcToLanding is NaN unless the exit is a bridge, and
            // NpcToTarget is 0 in the Aboard phase.
            ShipFrame frame = new ShipFrame
            {
                Now = now,
                Executor = m_nview.IsValid() && m_nview.IsOwner(),
                NpcAlive = !body.IsDead(),
                Cancelled = body.Mode != default,
                Danger = ShipDangerNow,
                CommanderPresent = true,
                CommanderAlive = !commander.IsDead(),
                CommanderOnShip = commanderAboard,
                CommanderDry = commanderDry,
                CommanderSwimming = commander.IsSwimming(),
                ShipPresent = ship != null && ship.isActiveAndEnabled && shipBodyActive != null,
                NpcAboard = standingAboard,
                NpcSwimming = body.IsSwimming(),
                NpcOnGround = body.IsOnGround(),
                DryExit = shipDryExit,
                CommanderOnOtherShip = commanderOnOther,
                ExitPlan = shipExitPlan,
                NpcToLanding = shipSession.ExitKind == ShipExitKind.Bridge ? Flat(shipExitTarget - me).magnitude : float.NaN,
                ShipSpeed = ShipSpeedOfActive(),
                NpcToTarget = phase != ShipPhase.Aboard ? Flat(target - me).magnitude : 0f,
                TargetHeight = targetHeight,
                HoldDistance = holdDistance,
                CommanderToShip = Mathf.Sqrt(hull.SqrDistance(new Vector3(cmd.x, hull.center.y, cmd.z))),
                NpcToCommander = Flat(cmd - me).magnitude
            };

            ShipStep step = shipSession.Step(in frame);
            // BadFacts is logged with the phase, distances and anchor state; the end itself is
            // handled below like any other end.
            if (step.End == ShipEnd.BadFacts)
            {
                CompanionDiagnostics.RecordPriority(body, "ship-badfacts", "phase=" + phase + "; target=" + F1(frame.NpcToTarget) + "; speed=" + F1(frame.ShipSpeed)
                    + "; board=" + shipBoardIndex + "; anchor=" + shipBoardAnchor.Known + "; kept=" + shipBoardAnchor.Kept
                    + "; deck=" + shipDeckOk + "; stock=" + npcAboard + "; ground=" + frame.NpcOnGround);
            }
            // A completed boarding counts as a success and clears stale path failures. The
            // helmsman note is shown at most once, because shipHelmSaid is never reset here.
            if (step.JustBoarded)
            {
                shipBook.RecordSuccess();
                ShipForgetNavigationFailures();
                CompanionDiagnostics.RecordPriority(body, "ship-aboard", "standing on the deck; jumps=" + shipSession.Jumps
                    + "; boarding cell kept over " + shipBoardAnchor.Kept + " deck sample(s)");
                if (ShipPassengerSettings.HelmsmanRequested && !shipHelmSaid)
                {
                    shipHelmSaid = true;
                    string helm = ShipHelmGate.StatusText(ShipHelmGate.Evaluate(true, false), ShipText);
                    if (helm.Length > 0)
                    {
                        shipNote = helm;
                        shipNoteUntil = now + 10f;
                    }
                }
            }
            // After the session is finished, the tick stays claimed, showing the aboard status,
            // only when the companion was on a ship and the end was not Swimming, Overboard,
            // NotExecutor or Dead.
            if (step.End != default)
            {
                ShipPassengerFinish(step.End, now);
                bool stillAboard = npcShip != null && step.End != ShipEnd.Swimming && step.End != ShipEnd.Overboard
                    && step.End != ShipEnd.NotExecutor && step.End != ShipEnd.Dead;
                if (stillAboard)
                    body.Status = ShipPassengerText.StatusText(ShipStatus.Aboard, ShipText);
                return stillAboard;
            }
            // Movement aims at the lead point, so a companion boarding a moving ship meets the
            // deck instead of trailing it.
            ShipExecute(in step, ShipSteerPoint(phase, target), hold);
            if (step.ReportWait)
            {
                string wait = ShipPassengerText.StatusText(ShipPassengerText.StatusOf(step.Wait), ShipText);
                if (wait.Length > 0) ShipAnnounce(wait, "wait-" + step.Wait);
            }
            return true;
        }

        /// <summary>While boarding a moving ship, aim ahead of the deck point, but not more than a few metres.</summary>
        private Vector3 ShipSteerPoint(ShipPhase phase, Vector3 deckPoint)
        {
            // The deck point is returned unchanged unless the session is boarding, the ship body
            // is known, the point is valid, and the ship's horizontal speed is at least 0.5.
            if ((phase != ShipPhase.Approaching && phase != ShipPhase.Climbing) || shipBodyActive == null
                || float.IsNaN(deckPoint.x) || float.IsNaN(deckPoint.z))
                return deckPoint;
            Vector3 drift = shipBodyActive.linearVelocity;
            drift.y = 0f;
            if (drift.magnitude < 0.5f) return deckPoint;
            Vector3 me = base.transform.position;
            // The companion's speed is floored at 1 for the lead calculation; the result is then
            // clamped to 3 from the deck point.
            PlatformApproachRules.LeadPoint(deckPoint.x, deckPoint.z, drift.x, drift.z, me.x, me.z, Mathf.Max(body.m_speed, 1f), out float leadX, out float leadZ);
            PlatformApproachRules.ClampLead(deckPoint.x, deckPoint.z, leadX, leadZ, 3f, out float x, out float z);
            return new Vector3(x, deckPoint.y, z);
        }

        /// <summary>
        /// Clears the path-failure count, retry delay and movement flags so earlier navigation
        /// trouble does not trigger recovery or reports during the ride.
        /// </summary>
        private void ShipForgetNavigationFailures()
        {
            pathFailures = 0;
            retryDelay = 0f;
            moving = recoveryActive = navigationFailureReported = false;
        }

        /// <summary>
        /// Approach and Climb both walk plainly. Jump and LeaveJump face the target first, then
        /// jump. Steer walks to the hold point, Leave walks to the exit point, and anything else
        /// stops.
        /// </summary>
        private void ShipExecute(in ShipStep step, Vector3 target, Vector3 hold)
        {
            switch (step.Action)
            {
                case ShipAction.Approach:
                    ShipWalk(target, false);
                    break;
                case ShipAction.Climb:
                    ShipWalk(target, false);
                    break;
                case ShipAction.Jump:
                    ShipWalk(target, true);
                    body.Jump(false);
                    break;
                case ShipAction.Steer:
                    ShipWalk(hold, false);
                    break;
                case ShipAction.Leave:
                    ShipWalk(shipExitPoint, false);
                    break;
                case ShipAction.LeaveJump:
                    ShipWalk(shipExitPoint, true);
                    body.Jump(false);
                    break;
                default:
                    StopMoving();
                    break;
            }
            // A wait reason takes priority over the action when choosing the status text.
            ShipStatus status = step.Wait != default
                ? ShipPassengerText.StatusOf(step.Wait)
                : ShipPassengerText.StatusOf(step.Action, shipSession.ExitKind);
            body.Status = ShipPassengerText.StatusText(status, ShipText);
        }

        private void ShipWalk(Vector3 target, bool faceFirst = false)
        {
            Vector3 dir = Flat(target - base.transform.position);
            // A NaN target, or one within 0.02 m horizontally (squared length below 0.0004), stops
            // movement instead of turning on a near-zero direction.
            if (float.IsNaN(dir.x) || float.IsNaN(dir.z) || dir.sqrMagnitude < 0.0004f)
            {
                StopMoving();
                return;
            }
            if (faceFirst) LookTowards(dir);
            MoveTowards(dir, false);
        }

        private void ShipPassengerFinish(ShipEnd end, float now)
        {
            // Jumps and kept samples are read before the anchor and session are cleared so the log
            // below can still report them.
            if (shipSession.Active) shipSession.Abort(end);
            int jumps = shipSession.Jumps;
            int kept = shipBoardAnchor.Kept;
            StopMoving();
            moving = false;
            shipActive = null;
            shipBodyActive = null;
            shipExitPlan = ShipExitKind.None;
            ShipExitSearchCancel();
            shipBoardAnchor.Clear();

            // Failures and Swimming count against boarding. Danger, BadFacts and Stale count as
            // danger. Disembarked and ExitSwim count as success. Other ends change nothing in
            // shipBook.
            if (ShipPassengerSession.IsFailure(end) || end == ShipEnd.Swimming)
                shipBook.RecordFailure(now);
            else if (end == ShipEnd.Danger || end == ShipEnd.BadFacts || end == ShipEnd.Stale)
                shipBook.RecordDanger(now);
            else if (end == ShipEnd.Disembarked || end == ShipEnd.ExitSwim)
                shipBook.RecordSuccess();

            // A normal landing shows the landed note for 4 s and resets progress tracking.
            if (end == ShipEnd.Disembarked)
            {
                string ashore = ShipPassengerText.StatusText(ShipStatus.Landed, ShipText);
                body.Status = ashore;
                shipNote = ashore;
                shipNoteUntil = now + 4f;
                progress.Reset(0f);
            }
            string text = ShipPassengerText.EndText(end, ShipText);
            // When overboard handling is enabled, the end-of-trip text for Overboard is left out.
            if (end == ShipEnd.Overboard && ShipPassengerSettings.OverboardEnabled) text = "";
            if (text.Length > 0 && shipBook.TryAnnounce(end, now))
                ShipAnnounce(text, "end-" + end);
            CompanionDiagnostics.RecordPriority(body, "ship-end", end + "; failures=" + shipBook.FailuresInWindow(now) + "; jumps=" + jumps + "; kept=" + kept);
        }

        /// <summary>
        /// The commander went ashore without us: look for a landing across the gap, else a
        /// shore to swim to. The shore search runs over several frames.
        /// </summary>
        private void ShipPlanExit(float now, Vector3 me, Vector3 cmd)
        {
            // Any running search is dropped first. Without a known edge point, no exit is planned.
            ShipExitSearchCancel();
            if (!shipLineEdgeKnown)
            {
                shipExitPlan = ShipExitKind.None;
                return;
            }
            Vector3 edge = shipLineEdge;
            Vector3 toCommander = Flat(cmd - edge);
            float gap = toCommander.magnitude;
            // Written as a negation so that a NaN gap also yields no plan; a gap of 0.5 or less
            // leaves nothing to cross.
            if (!(gap > 0.5f))
            {
                shipExitPlan = ShipExitKind.None;
                return;
            }
            ShipExitFacts facts = new ShipExitFacts
            {
                EdgeToCommander = gap,
                Stamina = body.Stamina,
                MaxStamina = body.GetMaxStamina(),
                SwimSpeed = body.m_swimSpeed,
                SwimDrainPerSecond = ShipExitSwimDrain()
            };
            float deckHeight = me.y;
            if (shipExitRim >= 0 && ShipDeckWorld(shipExitRim, out Vector3 rimPoint))
                deckHeight = rimPoint.y;
            Vector3 landing;
            // A bridge counts only if a landing is found and there is a dry line from it to the
            // commander.
            facts.BridgeFound = ShipFindLanding(edge, toCommander / gap, deckHeight, out landing, out facts.BridgeGap)
                && ShipDrySegment(landing, new Vector3(cmd.x, Mathf.Min(cmd.y, landing.y), cmd.z), false, true);
            // These values are kept in fields because the shore search may finish on a later
            // frame, where ShipExitPlanFinish reads them back.
            exitFacts = facts;
            exitEdge = edge;
            exitLanding = landing;

            ShipShorePose pose = ShipShorePoseOf(shipActive);
            // The cache is keyed by the edge position and the ship's pose; a hit finishes the plan
            // at once without a new search.
            if (exitShoreCache.TryGet(edge.x, edge.z, in pose, now, out bool found, out float x, out float y, out float z))
            {
                exitSearchCacheHits++;
                ShipExitPlanFinish(now, cmd, found, new Vector3(x, y, z));
                return;
            }
            exitPending = true;
            // The search starts at the edge, using the liquid level there, and takes its first
            // slice in the same call.
            exitSearch.Begin(edge.x, edge.z, Floating.GetLiquidLevel(edge, 0f, LiquidType.All));
            ShipExitSearchTick(now, cmd);
        }

        private void ShipExitSearchTick(float now, Vector3 cmd)
        {
            if (!exitPending) return;
            // The search advances each tick and returns early until Step reports it has finished;
            // the finished result is cached and journalled before the plan is chosen.
            if (!exitSearch.Step(ShoreProbeOf(), Time.frameCount, 64, 4)) return;
            exitPending = false;
            ShipShorePose pose = ShipShorePoseOf(shipActive);
            exitShoreCache.Store(exitEdge.x, exitEdge.z, in pose, now, exitSearch.Found, exitSearch.PointX, exitSearch.PointY, exitSearch.PointZ);
            exitSearchSearches++;
            ShipShoreJournal("exit", exitSearch, exitSearchSearches, exitSearchCacheHits, ref exitSearchRecordedMax);
            ShipExitPlanFinish(now, cmd, exitSearch.Found, new Vector3(exitSearch.PointX, exitSearch.PointY, exitSearch.PointZ));
        }

        private void ShipExitSearchCancel()
        {
            exitPending = false;
            exitSearch.Cancel();
        }

        /// <summary>
        /// Stamina is read again because the search may have taken several frames. Shore distances
        /// are only filled in when a shore was found.
        /// </summary>
        private void ShipExitPlanFinish(float now, Vector3 cmd, bool shoreKnown, Vector3 shore)
        {
            ShipExitFacts facts = exitFacts;
            Vector3 edge = exitEdge;
            facts.Stamina = body.Stamina;
            facts.MaxStamina = body.GetMaxStamina();
            facts.ShoreKnown = shoreKnown;
            if (shoreKnown)
            {
                facts.ShoreDistance = Flat(shore - edge).magnitude;
                facts.ShoreToCommander = Flat(shore - cmd).magnitude;
            }
            facts.HostileInWater = ShipHostileInWater();
            ShipExitKind plan = ShipOverboardRules.ChooseExit(in facts);
            shipExitPlan = plan;
            // Only a bridge plan aims at the landing; every other plan, including none, stores the
            // shore point as the target.
            shipExitTarget = plan == ShipExitKind.Bridge ? exitLanding : shore;
            CompanionDiagnostics.Record(body, "ship-exit", "plan=" + plan + "; bridge=" + facts.BridgeFound + " gap=" + F1(facts.BridgeGap)
                + "; shore=" + facts.ShoreKnown + " " + F1(facts.ShoreDistance) + " m; stamina=" + F1(facts.Stamina) + "; hostile=" + facts.HostileInWater);
        }
    }
}
