/*
 * Handles a follower companion that ends up in water near its commander's ship. It notices that
 * the companion has gone overboard, then opens a recovery session that either swims back to a deck
 * boarding cell or falls back to a shore. ShipOverboardEarly is the per-frame entry: it picks the
 * commander's ship and calls ShipOverboardDrive, which either steps a running session or decides
 * whether a new one may start. Each step rebuilds an OverboardFrame of facts (hull distance,
 * boarding cell, stamina, shore point), and ShipOverboardExecute turns the session's chosen action
 * into walking, jumping or a paid assist. A budgeted shore search runs alongside and is cached by
 * position and ship pose. ShipOverboardFinish and ShipFault clear the shared per-session fields,
 * and ShipPassengerReset clears everything, including the overboard state.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        // ------------------------------------------------------------------ //
        //  the overboard zero-crossing
        // ------------------------------------------------------------------ //

        private void ShipOverboardReset()
        {
            // An open session is aborted as Cancelled before its state is reset, so it ends
            // through the session's own abort path rather than being wiped mid-run.
            if (overSession.Active)
                overSession.Abort(OverboardEnd.Cancelled);
            overSession.Reset();
            overBook.Reset();
            overLastShip = overShip = null;
            // The -1000 timestamps make every "now - at" test read as long ago. As a result, the
            // first frame is outside the 20 s aboard window, a boarding cell and a shore search
            // are both due, and the aboard test cannot pass by accident.
            overAboardAt = -1000f;
            // A negative value marks "not wet"; the drive code reads any negative value as a swim
            // time of zero.
            overSwimSince = -1f;
            overEvalAt = overShoreAt = -1000f;
            // -1 means no boarding cell is chosen, and ShipOverboardBuildFrame picks a new one
            // whenever the value is negative.
            overBoardCell = -1;
            overShoreKnown = false;
            overLastPhase = OverboardPhase.Idle;
            overBoardSwim = false;
            overDeckWaitSaid = false;
            overSearch.Reset();
            overShoreCache.Invalidate();
            overShoreSearches = overShoreCacheHits = overShoreRecordedMax = 0;
        }

        // the commander's ship is the one it stands on, or else the one it steers
        private bool ShipOverboardEarly(float dt, Player commander)
        {
            // Once a fault has been recorded, overboard handling stays off until
            // ShipPassengerReset clears shipFaulted.
            if (shipFaulted || !ShipPassengerSettings.PassengerEnabled)
                return false;
            try
            {
                // The ship the commander stands on wins; the steered ship is only used when the
                // commander stands on none.
                Ship controlled = commander.GetStandingOnShip();
                if (controlled == null) controlled = commander.GetControlledShip();
                // Time.time is read once and passed down as now, so every helper in this frame
                // compares against the same clock value.
                return ShipOverboardDrive(Time.time, commander, controlled, body.GetStandingOnShip());
            }
            catch (Exception ex)
            {
                // Any exception turns ship handling off through ShipFault, which also aborts both
                // sessions and stops movement.
                ShipFault("overboard", ex);
                return false;
            }
        }

        /// <summary>
        /// Depth is the liquid surface height at the companion's position minus its own y; a
        /// surface 1.2 m above the companion's position gives 1.2 to BeyondWade.
        /// </summary>
        private bool OverboardWet()
        {
            // wet: swimming, or standing in water deeper than a wade
            return body.IsSwimming() || ShipPassengerRules.BeyondWade(
                Floating.GetLiquidLevel(transform.position, 0f, LiquidType.All) - transform.position.y);
        }

        /// <summary>
        /// Returns true while a session is running and was stepped this frame. The aboard and swim
        /// bookkeeping at the top runs on every call, so the timers stay current even when
        /// overboard recovery is switched off.
        /// </summary>
        private bool ShipOverboardDrive(float now, Player commander, Ship commanderShip, Ship npcShip)
        {
            // Standing on a ship while not swimming counts as aboard; the time and ship recorded
            // here feed the 20 s aboardRecently test below.
            if (npcShip != null && !body.IsSwimming())
            {
                overAboardAt = now;
                overLastShip = npcShip;
            }
            // overSwimSince keeps the time the companion first got wet. Leaving the water clears
            // it and re-arms the one-time deck-wait message.
            if (OverboardWet())
            { if (overSwimSince < 0f) overSwimSince = now; }
            else { overSwimSince = -1f; overDeckWaitSaid = false; }

            // Switching the setting off mid-session cancels the session and runs the full cleanup
            // in ShipOverboardFinish.
            if (!ShipPassengerSettings.OverboardEnabled)
            {
                if (overSession.Active)
                {
                    overSession.Abort(OverboardEnd.Cancelled);
                    ShipOverboardFinish(OverboardEnd.Cancelled, now);
                }
                return false;
            }
            // A running session takes over here; the checks below only gate the start of a new
            // one.
            if (overSession.Active)
                return ShipOverboardStep(now, commander, commanderShip, npcShip);

            // A new session needs Follow mode, the companion on no ship, wet, a commander ship to
            // return to, and no failure cooldown in overBook.
            if (body.Mode != CompanionMode.Follow || npcShip != null || !OverboardWet()
                || commanderShip == null || overBook.CooldownActive(now))
                return false;
            // a boarding that is still approaching or climbing owns the wade
            if (ShipOverboardRules.BoardingOwnsWade(
                    shipSession.Active && (shipSession.Phase == ShipPhase.Approaching || shipSession.Phase == ShipPhase.Climbing),
                    body.IsSwimming()))
                return false;

            // Example: if the companion last stood on the commander's ship at t=100, a check at
            // t=115 gives 15 ≤ 20 and counts as recent; a check at t=121 does not.
            bool aboardRecently = overLastShip == commanderShip && now - overAboardAt <= 20f;
            if (!ShipOverboardRules.IsOverboard(true, false, aboardRecently, true,
                    overSwimSince < 0f ? 0f : now - overSwimSince))
                return false;

            // A boarding session still open is closed as Overboard, so the two sessions never
            // drive the companion at once.
            if (shipSession.Active)
                ShipPassengerFinish(ShipEnd.Overboard, now);

            // ShipPrepare reads the deck into shipDeck; its result only chooses the "hold" label
            // in the start diagnostics.
            bool held = ShipPrepare(commanderShip, false, commander, now);
            // While the deck gives no cell and RecoveryMayStart refuses, the companion just waits.
            // The wait message is logged once per wet spell, because overDeckWaitSaid is only
            // cleared on leaving the water.
            if (!ShipOverboardRules.RecoveryMayStart(shipDeck.Count,
                    overSwimSince < 0f ? 0f : now - overSwimSince))
            {
                if (!overDeckWaitSaid)
                {
                    overDeckWaitSaid = true;
                    CompanionDiagnostics.RecordPriority(body, "ship-overboard", "wait; the deck of the commander's ship gave no cell; shore fallback in "
                        + F1(2f) + " s");
                }
                return false;
            }

            // overShip has to be set before the frame is built, because Step, Execute and Finish
            // all read it.
            overShip = commanderShip;
            overBoardSwim = false;
            if (!ShipOverboardBuildFrame(now, commander, commanderShip, commanderShip, npcShip, out OverboardFrame frame))
                return false;
            // overLastPhase is synced right after Begin, so the first Step does not log a phase
            // change for the opening phase.
            if (!overSession.Begin(frame))
                return false;
            overLastPhase = overSession.Phase;

            CompanionDiagnostics.RecordPriority(body, "ship-overboard", "start; plan=" + overSession.Phase
                + "; fallback=" + overSession.FallbackReason + "; speed=" + F1(frame.ShipSpeed)
                + "; hull=" + F1(frame.NpcToHull) + "; point=" + F1(frame.NpcToBoardPoint)
                + "; rise=" + F1(frame.BoardRise) + "; stamina=" + F1(frame.Stamina)
                + "; deck=" + (held ? "hold" : shipDeck.Count > 0 ? "rim-only" : "unread") + "/" + shipDeck.Count);
            // A session that opens already in ShoreSwim announces its fallback reason; one that
            // heads for the hull announces the ToHull status.
            string start = overSession.Phase == OverboardPhase.ShoreSwim
                ? ShipOverboardText.EndText(overSession.FallbackReason, ShipText)
                : ShipOverboardText.StatusText(OverboardStatus.ToHull, ShipText);
            // The announcement key is Overboard when there is no fallback reason and Swimming
            // otherwise; TryAnnounce decides whether the text is spoken now.
            if (start.Length > 0 && overBook.TryAnnounce(
                    overSession.FallbackReason == OverboardEnd.None ? ShipEnd.Overboard : ShipEnd.Swimming, now))
                ShipAnnounce(start, "over-start-" + overSession.FallbackReason);

            // The first step runs in the same frame the session starts.
            return ShipOverboardStep(now, commander, commanderShip, npcShip);
        }

        // ------------------------------------------------------------------ //
        //  swimming to a boarding point the commander brought to hand
        // ------------------------------------------------------------------ //
        private BoardSwimVerdict ShipBoardSwimTry(float now, Player commander, Ship ship,
            ShipBoardVerdict basic, bool dryApproach)
        {
            // This path is only for boarding candidates with a dry or wet approach as
            // BoardSwimCandidate decides, and never while another overboard session is running.
            if (!ShipOverboardRules.BoardSwimCandidate(basic, dryApproach) || overSession.Active)
                return BoardSwimVerdict.NotApplicable;

            // overBoardSwim selects the board-swim texts and makes a shore fallback also count as
            // a boarding failure in shipBook.
            overShip = ship;
            overBoardSwim = true;
            if (!ShipOverboardBuildFrame(now, commander, ship, ship, null, out OverboardFrame frame))
            { ShipBoardSwimDrop(); return BoardSwimVerdict.NotApplicable; }

            // The verdict weighs the basic boarding verdict, the approach, enemies in the water,
            // the overboard setting and the built frame.
            BoardSwimVerdict v = ShipOverboardRules.EvaluateBoardSwim(basic, dryApproach,
                ShipHostileInWater(), ShipPassengerSettings.OverboardEnabled, frame);
            // Any verdict other than Swim goes back to the caller after the board-swim fields are
            // cleared.
            if (v != BoardSwimVerdict.Swim)
            { ShipBoardSwimDrop(); return v; }

            // the swim only starts when the session opens on the approach
            if (!overSession.Begin(frame) || overSession.Phase != OverboardPhase.Approach)
            {
                // A session that opened in some other phase, for example straight into ShoreSwim,
                // is cancelled here instead of being kept.
                if (overSession.Active) overSession.Abort(OverboardEnd.Cancelled);
                ShipBoardSwimDrop();
                return BoardSwimVerdict.NotApplicable;
            }
            overLastPhase = overSession.Phase;
            CompanionDiagnostics.Record(body, "ship-overboard", "board-swim start; hull=" + F1(frame.NpcToHull)
                + "; point=" + F1(frame.NpcToBoardPoint) + "; rise=" + F1(frame.BoardRise)
                + "; stamina=" + F1(frame.Stamina) + "; speed=" + F1(frame.ShipSpeed) + "; basic=" + basic);
            string start = ShipOverboardText.BoardStatusText(OverboardStatus.ToHull, ShipText);
            if (start.Length > 0 && overBook.TryAnnounce(ShipEnd.Overboard, now))
                ShipAnnounce(start, "board-swim-start");
            // and the first step now, this frame
            ShipOverboardStep(now, commander, ship, null);
            return BoardSwimVerdict.Swim;
        }

        // every arm that retires the swim forgets which kind of swim it was
        private void ShipBoardSwimDrop()
        {
            // overLastPhase and the session itself are left alone; only the target ship, the swim
            // kind, the chosen cell and the shore flag are cleared.
            overShip = null;
            overBoardSwim = false;
            overBoardCell = -1;
            overShoreKnown = false;
        }

        // a living enemy near the companion that is itself in the water
        private bool ShipHostileInWater()
        {
            Vector3 me = transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                // The companion itself, dead characters, null entries and non-enemies are skipped.
                if (c == null || c == body || c.IsDead() || !IsEnemy(c)) continue;
                // The search radius is 40 m.
                if (Vector3.Distance(c.transform.position, me) > 40f) continue;
                // Either swimming or merely being in water counts, and the first match ends the
                // scan.
                if (c.IsSwimming() || c.InWater()) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true while the session continues. Every end, whether from missing ship, bad
        /// facts or the session's own verdict, goes through ShipOverboardFinish.
        /// </summary>
        private bool ShipOverboardStep(float now, Player commander, Ship commanderShip, Ship npcShip)
        {
            // A cleared overShip ends the session as ShipGone.
            Ship ship = overShip;
            if (ship == null)
            {
                overSession.Abort(OverboardEnd.ShipGone);
                ShipOverboardFinish(OverboardEnd.ShipGone, now);
                return false;
            }
            // The deck is re-read at most every 0.5 s. Resetting overEvalAt then forces
            // ShipOverboardBuildFrame to pick the boarding cell again from the fresh deck.
            if (now - shipDeckAt >= 0.5f)
            { ShipPrepare(ship, false, commander, now); overEvalAt = -1000f; }
            if (!ShipOverboardBuildFrame(now, commander, ship, commanderShip, npcShip, out OverboardFrame frame))
            {
                overSession.Abort(OverboardEnd.BadFacts);
                ShipOverboardFinish(OverboardEnd.BadFacts, now);
                return false;
            }
            // The session consumes the frame and returns an action plus an end reason; None means
            // it carries on.
            OverboardStep step = overSession.Step(frame);
            if (step.End != OverboardEnd.None)
            {
                ShipOverboardFinish(step.End, now);
                return false;
            }
            // A phase change is logged once, by comparing with overLastPhase.
            if (overSession.Phase != overLastPhase)
            {
                CompanionDiagnostics.Record(body, "ship-overboard", "phase " + overLastPhase + " -> " + overSession.Phase
                    + "; fallback=" + overSession.FallbackReason + "; jumps=" + overSession.Jumps);
                // When the step switches to a shore fallback, the reason is announced. For a board
                // swim, the switch also counts as a failed boarding in shipBook.
                if (step.SwitchedToShore)
                {
                    string note = overBoardSwim
                        ? ShipOverboardText.BoardEndText(overSession.FallbackReason, ShipText)
                        : ShipOverboardText.EndText(overSession.FallbackReason, ShipText);
                    if (note.Length > 0 && overBook.TryAnnounce(ShipEnd.Swimming, now))
                        ShipAnnounce(note, "over-shore-" + overSession.FallbackReason);
                    if (overBoardSwim)
                        shipBook.RecordFailure(now);
                }
                overLastPhase = overSession.Phase;
            }
            ShipOverboardExecute(step, ship);
            return true;
        }

        private void ShipOverboardExecute(OverboardStep step, Ship ship)
        {
            // The landing defaults to the companion's own position; haveBoard is true only when a
            // cell is chosen and its world position resolves.
            Vector3 landing = transform.position;
            bool haveBoard = overBoardCell >= 0 && ShipDeckWorld(overBoardCell, out landing);
            switch (step.Action)
            {
                case OverboardAction.SwimToHull:
                    // Every hull action falls back to stopping when there is no resolved landing
                    // cell, so the companion never heads for a stale point.
                    if (haveBoard) ShipWalk(landing, false); else StopMoving();
                    break;
                case OverboardAction.PushHull:
                    if (haveBoard) ShipWalk(landing, true); else StopMoving();
                    break;
                case OverboardAction.PushJump:
                    // PushJump walks toward the landing and also jumps on every step that issues
                    // it.
                    if (haveBoard) { ShipWalk(landing, true); body.Jump(false); } else StopMoving();
                    break;
                case OverboardAction.SwimToShore:
                    // SwimToShore needs a known shore point; while the search is still pending,
                    // the companion holds still.
                    if (overShoreKnown) ShipWalk(overShorePoint, false);
                    else StopMoving();
                    break;
                case OverboardAction.AssistClimb:
                    ShipOverboardAssist(step, haveBoard, landing);
                    break;
                default:
                    StopMoving();
                    break;
            }
            // The displayed status follows the action, using board-swim wording when overBoardSwim
            // is set.
            OverboardStatus status = ShipOverboardText.StatusOf(step.Action);
            body.Status = overBoardSwim
                ? ShipOverboardText.BoardStatusText(status, ShipText)
                : ShipOverboardText.StatusText(status, ShipText);
        }

        private void ShipOverboardAssist(OverboardStep step, bool haveBoard, Vector3 landing)
        {
            Vector3 me = transform.position;
            if (step.AssistStarted)
            {
                // ONE payment, refused or taken, and it is the jump's draw.
                // Refused outright when the landing is unknown: an assist at
                // nowhere is a cost with no crossing.
                float draw = ShipBoardingAssist.StaminaCost(body.m_jumpStaminaUsage);
                // The payment is a chain: a finite draw, scaled by m_moveStaminaRate (1 when that
                // rate is zero or less), converted to a raw cost, quoted, then spent. Any link
                // that fails leaves the assist unpaid. Example: a draw of 10 at a rate of 1.5 asks
                // for 15.
                overAssistPaid = haveBoard && ShipPassengerRules.Finite(draw)
                    && StaminaQuoteRules.TryRaw(draw * (Game.m_moveStaminaRate > 0f ? Game.m_moveStaminaRate : 1f), out RawStaminaCost raw)
                    && body.TryStaminaQuote(raw, out StaminaQuote quote) && body.TrySpendStaminaQuote(quote);
                CompanionDiagnostics.Record(body, "ship-overboard", "assist " + overSession.Assists
                    + (overAssistPaid ? " started" : " refused: the stamina or the landing cell is missing")
                    + "; dx=" + F1(landing.x - me.x) + "; dy=" + F1(landing.y - me.y)
                    + "; dz=" + F1(landing.z - me.z) + "; stamina=" + F1(body.Stamina));
            }
            // overAssistPaid persists between steps, so a refused start keeps the companion
            // stopped on every AssistClimb step until another assist starts.
            if (!overAssistPaid || !haveBoard)
            {
                StopMoving();
                return;
            }
            // the boarding assist's own flight toward the landing cell
            AssistVelocity ascent = ShipBoardingAssist.Guide(
                landing.x - me.x, landing.y - me.y, landing.z - me.z);
            if (ascent.Done)
            {
                StopMoving();
                return;
            }
            ShipWalk(landing, true);
            // the ship's horizontal drift is added, so the jump keeps up with the hull
            Vector3 surge = shipBodyActive != null ? shipBodyActive.linearVelocity : Vector3.zero;
            // Only the ship's x and z velocity are added, so the ascent's vertical speed is
            // unchanged; step.AssistStarted is passed on to ForceJump.
            body.ForceJump(new Vector3(ascent.X + surge.x, ascent.Y, ascent.Z + surge.z), step.AssistStarted);
        }

        private void ShipOverboardFinish(OverboardEnd end, float now)
        {
            if (overSession.Active)
                overSession.Abort(end);
            // Movement and both ship references are cleared whatever the end reason, so no later
            // frame keeps steering toward this ship.
            StopMoving();
            moving = false;
            shipActive = null;
            shipBodyActive = null;
            overShip = null;
            overBoardCell = -1;
            overSearch.Cancel();
            overShoreKnown = false;
            // overBoardSwim is captured before it is cleared, because the failure record, the end
            // text and the status below all depend on it.
            bool boardSwim = overBoardSwim;
            overBoardSwim = false;
            // For a board swim, a shore failure or a timeout also counts against boarding in
            // shipBook.
            if (boardSwim && (end == OverboardEnd.ShoreFailed || end == OverboardEnd.Timeout))
                shipBook.RecordFailure(now);
            // Five end reasons count as overboard failures. Cancelled, ShipGone, BadFacts and
            // ShoreReached count as neither failure nor success.
            if (end == OverboardEnd.ClimbFailed || end == OverboardEnd.Timeout || end == OverboardEnd.TiredOut
                || end == OverboardEnd.NoBoardingPoint || end == OverboardEnd.ShoreFailed)
                overBook.RecordFailure(now);
            else if (end == OverboardEnd.Recovered)
            {
                overBook.RecordSuccess();
                shipBook.RecordSuccess();
                ShipForgetNavigationFailures();
                // Setting overAboardAt to now restarts the 20 s aboard window, as if the companion
                // had just stood on deck.
                overAboardAt = now;
            }
            string text = boardSwim
                ? ShipOverboardText.BoardEndText(end, ShipText)
                : ShipOverboardText.EndText(end, ShipText);
            // Only three endings are spoken aloud; the rest are only logged below.
            if ((end == OverboardEnd.Recovered || end == OverboardEnd.ShoreReached || end == OverboardEnd.ShoreFailed)
                && text.Length > 0)
                ShipAnnounce(text, "over-end-" + end);
            if (end == OverboardEnd.Recovered)
                body.Status = boardSwim
                    ? ShipOverboardText.BoardStatusText(OverboardStatus.Recovered, ShipText)
                    : ShipOverboardText.StatusText(OverboardStatus.Recovered, ShipText);
            CompanionDiagnostics.RecordPriority(body, "ship-overboard", (boardSwim ? "board-swim end " : "end ") + end + "; jumps=" + overSession.Jumps
                + "; assists=" + overSession.Assists + "; failures=" + overBook.FailuresInWindow(now)
                + "; standing=" + (body.GetStandingOnShip() != null));
        }

        /// <summary>
        /// Returns false, with a default frame, when the ship, its rigidbody or its float collider
        /// is missing, or when any of the five numbers checked at the end is not finite.
        /// </summary>
        private bool ShipOverboardBuildFrame(float now, Player commander, Ship ship,
            Ship commanderShip, Ship npcShip, out OverboardFrame frame)
        {
            frame = default;
            if (ship == null || shipBodyActive == null || ship.m_floatCollider == null)
                return false;
            Vector3 msHull = transform.position;
            // The boarding cell is chosen again at most every 0.5 s, or at once when none is held.
            // It is chosen in ship-local coordinates, so the choice follows the moving hull.
            if (now - overEvalAt >= 0.5f || overBoardCell < 0)
            {
                overEvalAt = now;
                Vector3 open = ship.transform.InverseTransformPoint(msHull);
                overBoardCell = ShipOverboardPlanner.ChooseBoardingCell(shipDeck, open.x, open.y, open.z);
            }
            Vector3 landing = msHull;
            bool point = overBoardCell >= 0 && ShipDeckWorld(overBoardCell, out landing);
            Bounds hullBounds = ship.m_floatCollider.bounds;
            // Using the bounds' centre height makes this a horizontal gap only. Example: 3 m out
            // from the side at any depth gives 3.
            float hullDistance = Mathf.Sqrt(hullBounds.SqrDistance(new Vector3(msHull.x, hullBounds.center.y, msHull.z)));
            float probeY = msHull.y + 0.9f;
            bool touchingHull = false;
            // The probe is a 1 m sphere 0.9 m up. Only colliders on the active ship's own
            // rigidbody count as touching the hull.
            int waterHull = Physics.OverlapSphereNonAlloc(new Vector3(msHull.x, probeY, msHull.z), 1f, overHullHits,
                ShipGroundMask, QueryTriggerInteraction.Ignore);
            // The loop is bounded by both the hit count and the buffer length; the first collider
            // on the active ship's rigidbody is enough.
            for (int i = 0; i < waterHull && i < overHullHits.Length; i++)
                if (overHullHits[i] != null && overHullHits[i].attachedRigidbody == shipBodyActive) { touchingHull = true; break; }
            // The drain is the larger of the two native swim drains times the move stamina rate,
            // or a flat 5 when the physiology template is not ready.
            float staminaDrain = CompanionSwimPhysiology.TemplateReady
                ? Mathf.Max(CompanionSwimPhysiology.NativeUntrainedDrain, CompanionSwimPhysiology.NativeTrainedDrain) * (Game.m_moveStaminaRate > 0f ? Game.m_moveStaminaRate : 1f)
                : 5f;

            // The shore search runs before the frame is filled, so ShoreDistance and ShorePending
            // reflect this frame's result.
            ShipOverboardFindShore(now, msHull);
            // NpcToHull is 0 only when the probe touches the hull; otherwise it is floored at
            // 1.01, so a near but untouched hull never reads as zero.
            frame = new OverboardFrame
            {
                Now = now,
                Executor = m_nview.IsValid() && m_nview.IsOwner(),
                NpcAlive = !body.IsDead(),
                Cancelled = body.Mode != CompanionMode.Follow,
                Danger = ShipDangerNow,
                CommanderAlive = !commander.IsDead(),
                CommanderOnShip = commanderShip == ship,
                ShipPresent = ship.isActiveAndEnabled,
                NpcSwimming = body.IsSwimming(),
                NpcOnGround = body.IsOnGround(),
                NpcStandingOnShip = npcShip == ship && ShipDeckFooting(shipBodyActive),
                ShipSpeed = ShipSpeedOfActive(),
                NpcToHull = touchingHull ? 0f : Mathf.Max(hullDistance, 1.01f),
                NpcToBoardPoint = point ? Flat(landing - msHull).magnitude : float.NaN,
                BoardRise = point ? landing.y - msHull.y : float.NaN,
                BoardPointAvailable = point,
                Stamina = body.Stamina,
                MaxStamina = body.GetMaxStamina(),
                SwimDrainPerSecond = staminaDrain,
                JumpStamina = body.m_jumpStaminaUsage,
                SwimSpeed = body.m_swimSpeed,
                AssistDx = point ? landing.x - msHull.x : 0f,
                AssistDy = point ? landing.y - msHull.y : 0f,
                AssistDz = point ? landing.z - msHull.z : 0f,
                ShoreDistance = overShoreKnown ? Flat(overShorePoint - msHull).magnitude : float.NaN,
                OnShore = npcShip == null && body.IsOnGround() && !body.IsSwimming(),
                BoardSwim = overBoardSwim,
                ShorePending = !overShoreKnown && overSearch.Running
            };
            // The NaN placeholders for the board point are replaced by 0 here, and
            // BoardPointAvailable tells the session the values are void; ShoreDistance can still
            // be NaN.
            if (!point) { frame.NpcToBoardPoint = 0f; frame.BoardRise = 0f; }
            return ShipPassengerRules.Finite(frame.ShipSpeed) && ShipPassengerRules.Finite(frame.Stamina)
                && ShipPassengerRules.Finite(frame.MaxStamina) && ShipPassengerRules.Finite(frame.SwimSpeed)
                && ShipPassengerRules.Finite(frame.JumpStamina);
        }

        // ------------------------------------------------------------------ //
        //  the shore search
        // ------------------------------------------------------------------ //

        private ShoreProbe ShoreProbeOf()
        {
            // The probe is created on first use and then reused for every later search.
            return shoreProbe ?? (shoreProbe = new ShoreProbe(this));
        }

        /// <summary>
        /// The pose is the ship's x and z plus its heading in degrees from Atan2(forward.x,
        /// forward.z). A forward of (1,0,0) gives 90; a null ship gives NoShip.
        /// </summary>
        private static ShipShorePose ShipShorePoseOf(Ship ship)
        {
            if (ship == null)
                return ShipShorePose.NoShip;
            Vector3 position = ship.transform.position;
            Vector3 forward = ship.transform.forward;
            return new ShipShorePose(true, position.x, position.z, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);
        }

        // a running search advances a step a frame; a stale or far-moved one is
        // dropped, and a new one is asked for at most every one and a half seconds
        private void ShipOverboardFindShore(float now, Vector3 me)
        {
            int frameNow = Time.frameCount;
            // A running search is dropped if more than 30 frames passed since its last step, or if
            // the companion moved more than 8 m horizontally from where it began.
            if (overSearch.Running
                && (frameNow - overSearchFrame > 30 || Flat(me - overShoreOrigin).magnitude > 8f))
                overSearch.Cancel();
            if (overSearch.Running)
            {
                overSearchFrame = frameNow;
                // Each step is held to 64 reads and 4 casts, and returns true once the search has
                // finished.
                if (overSearch.Step(ShoreProbeOf(), frameNow, 64, 4))
                    ShipOverboardShoreDone(now);
                return;
            }
            // With no search running, a new one starts at most every 1.5 s, and the cache is
            // checked first.
            if (now - overShoreAt < 1.5f)
                return;
            overShoreAt = now;
            // Without a ZoneSystem, no search is made and the shore is marked unknown.
            if (ZoneSystem.instance == null)
            {
                overShoreKnown = false;
                return;
            }
            ShipShorePose pose = ShipShorePoseOf(overShip);
            // A cache hit, whether it found a shore or not, stands in for a search and is counted.
            if (overShoreCache.TryGet(me.x, me.z, pose, now, out bool found, out float px, out float py, out float pz))
            {
                overShoreCacheHits++;
                overShoreKnown = found;
                overShorePoint = new Vector3(px, py, pz);
                return;
            }
            overShoreOrigin = me;
            overSearchFrame = frameNow;
            // The search starts from the companion's position and the liquid level there.
            overSearch.Begin(me.x, me.z, Floating.GetLiquidLevel(me, 0f, LiquidType.All));
            if (overSearch.Step(ShoreProbeOf(), frameNow, 64, 4))
                ShipOverboardShoreDone(now);
        }

        private void ShipOverboardShoreDone(float now)
        {
            overShoreKnown = overSearch.Found;
            if (overShoreKnown)
                overShorePoint = new Vector3(overSearch.PointX, overSearch.PointY, overSearch.PointZ);
            // The result is stored even when no shore was found. It is keyed by the search's
            // starting point, not the companion's current position.
            overShoreCache.Store(overShoreOrigin.x, overShoreOrigin.z,
                ShipShorePoseOf(overShip), now, overSearch.Found,
                overSearch.PointX, overSearch.PointY, overSearch.PointZ);
            overShoreSearches++;
            ShipShoreJournal("overboard", overSearch, overShoreSearches, overShoreCacheHits, ref overShoreRecordedMax);
        }

        private void ShipShoreJournal(string who, ShipShoreSearch search, int searches, int cacheHits, ref int recordedMax)
        {
            // one line per finished search, and only when the worst tick's cost
            // moves forward, so many searches never become a file
            if (searches > 1 && search.MaxReadsInTick <= recordedMax)
                return;
            // Example: the first search logs a worst tick of 20 reads; a later one at 15 is
            // skipped, and one at 30 is logged and raises the mark.
            recordedMax = Math.Max(recordedMax, search.MaxReadsInTick);
            CompanionDiagnostics.Record(body, "ship-shore-search", who + "; found=" + search.Found
                + "; ticks=" + search.Ticks + "; reads=" + search.TotalReads + "; casts=" + search.TotalCasts
                + "; maxReadsPerTick=" + search.MaxReadsInTick + "/" + 64
                + "; maxCastsPerTick=" + search.MaxCastsInTick + "/" + 4
                + "; searches=" + searches + "; cacheHits=" + cacheHits);
        }

        // ------------------------------------------------------------------ //
        //  shared helpers
        // ------------------------------------------------------------------ //

        private static string ShipText(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        private static int ShipGroundMask
        {
            // The mask excludes the four character layers, so the hull probe only sees
            // non-character colliders.
            get { return ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv"); }
        }

        // the companion's own reasons to avoid harm, in one line
        private bool ShipDangerNow
        {
            // Danger holds for 6 s after the last attack, and also while any enemy is observed or
            // targeted or the environment is unsafe.
            get { return observedEnemies > 0 || enemy != null || defenseThreat != null || Time.time - recentAttackTime < 6f || needs.UnsafeEnvironment; }
        }

        /// <summary>
        /// Clears the boarding state, the exit plan and search, and the fault flag, and calls
        /// ShipOverboardReset, so both features start fresh.
        /// </summary>
        internal void ShipPassengerReset()
        {
            if (shipSession.Active)
                shipSession.Abort(ShipEnd.Cancelled);
            shipSession.Reset();
            shipBook.Reset();
            shipActive = null;
            shipBodyActive = null;
            shipActiveId = shipBookShipId = 0;
            shipBoardIndex = shipHoldIndex = shipExitRim = -1;
            shipDeckAt = shipEvalAt = shipExitAt = -1000f;
            shipDeckOk = shipDryExit = shipHelmSaid = false;
            shipNote = "";
            shipNoteUntil = 0f;
            shipDeck.Clear();
            shipBoardAnchor.Clear();
            ShipOverboardReset();
            shipExitPlan = ShipExitKind.None;
            shipLineEdgeKnown = false;
            shipExitPlanAt = -1000f;
            // Clearing the fault flag lets ShipOverboardEarly run again after a fault.
            shipFaulted = false;
            exitPending = false;
            exitSearch.Reset();
            exitShoreCache.Invalidate();
            exitSearchSearches = exitSearchCacheHits = exitSearchRecordedMax = 0;
        }

        private void ShipFault(string where, Exception ex)
        {
            // Only the first fault is logged; repeats still run the cleanup.
            bool first = !shipFaulted;
            shipFaulted = true;
            if (first)
            {
                try { CompanionDiagnostics.Record(body, "ship-fault", where + ": " + ex.GetType().Name + ": " + ex.Message); }
                catch (Exception) { }
            }
            // Aborts and stopping are attempted inside a catch, so the field clears below always
            // run even if cleanup throws.
            try
            {
                if (shipSession.Active)
                    shipSession.Abort(ShipEnd.Cancelled);
                if (overSession.Active)
                    overSession.Abort(OverboardEnd.Cancelled);
                StopMoving();
                moving = false;
            }
            catch (Exception) { }
            shipActive = null;
            shipBodyActive = null;
            overShip = null;
            overBoardSwim = false;
            overBoardCell = -1;
            shipExitPlan = ShipExitKind.None;
            exitPending = false;
            overSearch.Cancel();
        }

        private void AppendShipNote()
        {
            if (shipNote.Length == 0)
                return;
            // An expired note is cleared, not shown.
            if (Time.time >= shipNoteUntil)
            {
                shipNote = "";
                return;
            }
            // The note is appended only when the status does not already contain it, so calling
            // this every frame does not repeat it.
            if (body.Status.IndexOf(shipNote, StringComparison.Ordinal) < 0)
                body.Status = body.Status + "; " + shipNote;
        }
    }
}
