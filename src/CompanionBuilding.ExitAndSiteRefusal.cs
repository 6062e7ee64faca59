/*
 * Handles two problems that come up while the builder raises a structure: getting itself out when
 * its own session pieces would shut it in, and describing and answering a site refusal of a batch
 * piece. StructureExitHolds guards the turn, and ExitHoldsCore gathers the session's solids and
 * the builder's spot, asks BuilderExit to judge them, and lets a per-mode watch pick an action.
 * ExitWalk stores a straight way that ExitHeading then feeds out, and ExitTakeDown leads to
 * RemoveOwnPiece, whose pickup window ExitPickupTick drains. HandleSiteRefusal first has
 * DescribeRefusal fill the refusal fields, then lets siteWatch cut the batch, wait, or block. All
 * of these share the session, plan, batchIndices and the exit and refusal fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        // ---- exit the session structure it closed around itself -------------------

        private void ResetExit()
        {
            // Clears only the state of the current escape attempt; the take-down count and the
            // pickup window survive so the per-session limit still holds across attempts.
            exitHoldWatch.Clear();
            exitTrapWatch.Clear();
            exitWay.Clear();
            exitWayAt = 0;
            exitWayUntil = 0f;
            exitWayOwner = 0;
            exitStraight = false;
            exitProgressAt = 0f;
            // Minus 100 puts the last straight-walk failure far enough back that the 20 s cooldown
            // checked in ExitHoldsCore is already over, even at Time.time 0.
            exitStraightFailedAt = -100f;
            exitLoggedKind = "";
            // Also minus 100, so the 5 s note throttle in ExitNote lets the first note of any kind
            // through at once.
            exitLoggedAt = -100f;
        }

        private void ResetExitSession()
        {
            // Besides the attempt state, this zeroes the take-down count and closes any open
            // pickup window.
            ResetExit();
            exitRemovals = 0;
            exitPickupLeft.Clear();
            exitPickupUntil = 0f;
        }

        private void ExitNote(string kind, string text)
        {
            // The throttle drops a note only when it has the same kind as the last one logged and
            // comes within 5 s of it. For example, "stuck" at 10 s is logged, "stuck" at 13 s is
            // dropped, and "step-out" at 13 s is logged and becomes the throttled kind.
            if (Time.time - exitLoggedAt < 5f && string.Equals(kind, exitLoggedKind, StringComparison.Ordinal)) return;
            exitLoggedAt = Time.time;
            exitLoggedKind = kind;
            CompanionDiagnostics.Record(body, "structure-exit", kind + ": " + text);
        }

        private List<ExitSolid> ExitSolids(IArchPieceCatalog catalog)
        {
            // Each solid then takes its Standing flag from the batch as well, so pieces of this
            // batch that are placed, confirmed or already existing count as solid to the judge.
            List<ExitSolid> solids = BuilderExit.SolidsOf(session, catalog);
            foreach (ExitSolid solid in solids)
            {
                if (BatchStands(solid.Index)) solid.Standing = true;
            }
            return solids;
        }

        // A standing piece is placed or confirmed, or was already there in the world.
        private bool BatchStands(int sessionIndex)
        {
            if (plan == null || plan.Template != BuildingTemplate.Structure) return false;
            // plan.Parts is indexed by batch position, so the session index is first found in
            // batchIndices by linear search. A session index outside the batch, or a position past
            // the parts list, does not stand.
            int at = Array.IndexOf(batchIndices, sessionIndex);
            if (at < 0 || at >= plan.Parts.Count) return false;
            BuildingPartStatus status = plan.Parts[at].Status;
            return status == BuildingPartStatus.Placed || status == BuildingPartStatus.Confirmed || status == BuildingPartStatus.Existing;
        }

        // Runs before the ordinary drives. False when structure exit has nothing to
        // say, and then they answer as they always did. Otherwise it holds the
        // ordinary drives back and walks the builder out: to a place that may stand,
        // to the ground off the slab, or - last of all, and never more than twice per
        // session - through one of its own session pieces, which it takes down.
        //
        // It never throws: anything unforeseen is logged and hands the turn back to
        // the ordinary drives.
        private bool StructureExitHolds(int index, bool placing, out string status, out bool moves)
        {
            status = "";
            moves = false;
            // The exit logic applies only to an active structure session with a plan, and only for
            // a valid batch position.
            if (session == null || plan == null || plan.Template != BuildingTemplate.Structure
                || !session.IsActive || index < 0 || index >= batchIndices.Length) return false;
            // Away from the origin by more than ExitLookMetres on the ground plane, the builder
            // cannot be shut in by the structure, so the ordinary drives answer.
            if (session.OriginDistanceTo(transform.position.x, transform.position.z) > ExitLookMetres) return false;
            // On any exception the out values are reset to the neutral pair, so the caller sees
            // the same result as "nothing to say".
            try { return ExitHoldsCore(index, placing, out status, out moves); }
            catch (Exception error)
            {
                CompanionDiagnostics.Record(body, "structure-exit", "fault: " + error.GetType().Name + ": " + error.Message);
                status = "";
                moves = false;
                return false;
            }
        }

        private bool ExitHoldsCore(int index, bool placing, out string status, out bool moves)
        {
            status = "";
            moves = false;
            NativeArchCatalog catalog = NativeArchCatalog.Current();
            if (catalog == null || session == null) return false;
            // index is a batch position, already range-checked by StructureExitHolds, and
            // batchIndices maps it to the session's own numbering.
            int sessionIndex = batchIndices[index];
            List<ExitSolid> solids = ExitSolids(catalog);
            Vector3 here = transform.position;
            ExitSpot spot = BuilderExit.SpotOf(session, here.x, here.y, here.z);
            // Standing on the session's floor slab: the builder counts as standing.
            if (ExitMarooned(here)) spot = new ExitSpot(spot.Xq, spot.Zq, spot.FeetMetres, true);
            // The frame line is written once per session id, so the log gets one record of how
            // world and session coordinates relate.
            if (exitFrameLogged != session.Id)
            {
                exitFrameLogged = session.Id;
                CompanionDiagnostics.Record(body, "structure-frame",
                    "origin (" + Metres(session.OriginX) + ", " + Metres(session.OriginY) + ", " + Metres(session.OriginZ)
                    + ") yaw " + Metres(session.YawDegrees) + " centre q (" + session.CenterXQ + ", " + session.CenterZQ
                    + ") floorTopQ " + session.FloorTopQ + "; the builder at (" + Metres(here.x) + ", " + Metres(here.y)
                    + ", " + Metres(here.z) + ") is at q (" + spot.Xq.ToString("0.0", CultureInfo.InvariantCulture)
                    + ", " + spot.Zq.ToString("0.0", CultureInfo.InvariantCulture) + ") feet " + Metres(spot.FeetMetres)
                    + " m over the origin");
            }

            // While placing, the judge weighs the batch piece about to be placed.
            int route = placing ? solids.FindIndex(s => s.Index == sessionIndex) : -1;
            ExitAnswer answer = BuilderExit.Judge(solids, route, spot);
            // Placing and trapped turns keep separate watches. Owner 1 or 2 tags which of them
            // holds the straight way, so one mode's Proceed cannot cancel a way the other mode set
            // up.
            StructureExitWatch watch = placing ? exitHoldWatch : exitTrapWatch;
            int owner = placing ? 1 : 2;
            // The watch is told whether the judge found a removable piece, and how many pieces
            // were already taken down this session.
            switch (watch.Decide(session.Id, sessionIndex, answer.Verdict, answer.Removal >= 0, exitRemovals, Time.time))
            {
                case ExitAction.Proceed:
                    // Proceed releases the straight way only when this mode owns it, then returns
                    // false so the ordinary drives run.
                    if (exitWayOwner == owner) { exitWayUntil = 0f; exitStraight = false; exitWayOwner = 0; }
                    return false;
                case ExitAction.Step:
                    // A straight walk is asked for only when the watch allows it and the last
                    // stuck failure lies over 20 s back. For example, after a failure at 50 s, a
                    // step at 65 s walks normally, and one at 71 s may walk straight.
                    ExitWalk(answer, watch.Straight(Time.time) && Time.time - exitStraightFailedAt > 20f, owner);
                    ExitNote("step-out", "piece " + sessionIndex + " " + ExitPieceName(sessionIndex) + " waits: " + answer.Why + "; "
                        + answer.Steps + " cells to a place that may stand, held " + watch.Held(Time.time).ToString("0.0", CultureInfo.InvariantCulture)
                        + " s" + (exitStraight ? ", walking straight" : ""));
                    status = T("arch.status.step_out");
                    moves = true;
                    return true;
                case ExitAction.Wait:
                    // The 8 in this note is only printed text; the waiting time itself is decided
                    // by the watch.
                    ExitNote("shut-in", answer.Why + "; looking for a way out first, " + watch.Held(Time.time).ToString("0.0", CultureInfo.InvariantCulture)
                        + " s of " + 8d.ToString("0", CultureInfo.InvariantCulture) + "; piece to take down: " + answer.Removal);
                    status = T("arch.status.look_out");
                    moves = true;
                    return true;
                case ExitAction.StepOff:
                    ExitWalk(answer, true, owner);
                    ExitNote("step-off", answer.Why + "; " + answer.Steps + " cells to the ground off the slab");
                    status = T("arch.status.step_off");
                    moves = true;
                    return true;
                case ExitAction.TakeDown:
                    return ExitTakeDown(answer, owner, out status, out moves);
                default:
                    // Default covers giving up and any other action. The exit state is reset, the
                    // structure is marked blocked, and true is returned with moves false, so the
                    // blocked summary stands for this turn.
                    ExitNote("give-up", answer.Why + "; region " + answer.Region + " cells; removal " + answer.Removal
                        + "; taken down so far " + exitRemovals);
                    ResetExit();
                    // An Enclosed verdict gets the shut-in message; any other verdict gets the
                    // cannot-step message.
                    MarkBlocked(answer.Verdict == ExitVerdict.Enclosed ? T("arch.block.shut_in") : T("arch.block.cannot_step"));
                    status = Summary;
                    moves = false;
                    return true;
            }
        }

        private string ExitPieceName(int sessionIndex)
        {
            // Returns "?" for an index outside the session's pieces, because this only feeds log
            // text.
            return session == null || sessionIndex < 0 || sessionIndex >= session.Pieces.Count ? "?" : session.Pieces[sessionIndex].Prefab;
        }

        // True when there is a floor slab but no deck, and the builder's feet are at
        // the slab's height inside the structure's footprint.
        private bool ExitMarooned(Vector3 here)
        {
            if (session == null) return false;
            float slab = BuilderExit.SlabMetres(session);
            // NaN from SlabMetres means there is no slab. A non-NaN deck height means a standing
            // deck exists. In either case the builder is not treated as marooned.
            if (float.IsNaN(slab) || !float.IsNaN(DeckHeight())) return false;
            float feet = here.y - session.OriginY;
            // The feet may sit from 0.4 m below to 0.6 m above the slab top. With the slab at 1.0
            // m over the origin, feet from 0.6 m to 1.6 m pass.
            if (feet < slab - 0.4f || feet > slab + 0.6f) return false;
            return StructureFootprint.Contains(FootprintTiles(), here.x, here.z, 0f);
        }

        private void ExitWalk(ExitAnswer answer, bool straight, int owner)
        {
            // When straight walking is off, the way's ownership and deadline are cleared, so
            // ExitHeading returns false and the ordinary walk steers.
            exitStraight = straight;
            if (!straight || session == null)
            {
                exitWayUntil = 0f;
                exitWayOwner = 0;
                return;
            }
            // A new way, or one taken over from the other owner, restarts the
            // progress watch.
            bool fresh = exitWayUntil <= Time.time || exitWayOwner != owner;
            exitWayOwner = owner;
            exitWay.Clear();
            exitWayAt = 0;
            // Way cells become world points at the builder's current height; ExitHeading flattens
            // y anyway.
            foreach (ExitPoint stop in answer.Way)
            {
                BuilderExit.WorldOf(session, stop, out float wx, out float wz);
                exitWay.Add(new Vector3(wx, transform.position.y, wz));
            }

            // A non-empty way lives for ExitWayFreshSeconds. An empty way gets 0, which counts as
            // already expired.
            exitWayUntil = exitWay.Count == 0 ? 0f : Time.time + ExitWayFreshSeconds;
            // Refreshing the same owner's live way keeps the progress baseline, so renewing the
            // way every turn does not keep postponing the 3 s stall check in ExitHeading.
            if (fresh)
            {
                exitProgressFrom = transform.position;
                exitProgressAt = Time.time;
            }
        }

        internal bool ExitHeading(out Vector3 heading)
        {
            heading = Vector3.zero;
            // Gives nothing unless a straight way is on, not expired, and has points left.
            if (!exitStraight || exitWayUntil <= Time.time || exitWayAt >= exitWay.Count) return false;
            Vector3 here = transform.position;
            // Every 3 s the builder must have moved at least 0.35 m from the baseline. If it has
            // not, straight walking ends, and exitStraightFailedAt starts the 20 s cooldown that
            // ExitHoldsCore checks.
            if (Time.time - exitProgressAt > 3f)
            {
                Vector3 moved = here - exitProgressFrom;
                if (moved.sqrMagnitude < 0.35f * 0.35f)
                {
                    ExitNote("stuck", "no progress along the way; the ordinary walk takes over");
                    exitStraight = false;
                    exitWayUntil = 0f;
                    exitStraightFailedAt = Time.time;
                    return false;
                }
                exitProgressFrom = here;
                exitProgressAt = Time.time;
            }
            // Points within 0.5 m on the ground plane (0.25 is 0.5 squared) count as reached and
            // are skipped. The heading returned is the flat vector to the next point, not
            // normalised.
            while (exitWayAt < exitWay.Count)
            {
                Vector3 toward = exitWay[exitWayAt] - here;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.25f) { heading = toward; return true; }
                exitWayAt++;
            }
            // Every point has been reached, so the way is expired.
            exitWayUntil = 0f;
            return false;
        }

        private bool ExitTakeDown(ExitAnswer answer, int owner, out string status, out bool moves)
        {
            // Status and moves are set first, so every return from this method reports a take-down
            // in progress unless the give-up branch overwrites them.
            status = T("arch.status.take_down");
            moves = true;
            if (session == null) return false;
            ArchWorldPiece piece = BuildSessionRules.World(session, answer.Removal);
            Vector3 at = new Vector3(piece.X, piece.Y, piece.Z);
            ExitNote("shut-in", answer.Why + "; the way out is through piece " + answer.Removal + " " + piece.Prefab
                + " at (" + at.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + at.y.ToString("0.0", CultureInfo.InvariantCulture)
                + ", " + at.z.ToString("0.0", CultureInfo.InvariantCulture) + ")");
            // The builder walks straight along the judged way toward the piece before anything is
            // removed.
            ExitWalk(answer, true, owner);
            // The piece is taken down only once the builder is close to it.
            Vector3 to = at - transform.position;
            to.y = 0f;
            // Distance is measured on the ground plane. More than 4.5 m keeps walking this turn,
            // and true holds back the ordinary drives.
            if (to.magnitude > 4.5f) return true;
            if (RemoveOwnPiece(answer.Removal, piece, out string refusal)) return true;
            // A refused removal ends the attempt the same way giving up does in ExitHoldsCore:
            // reset, blocked, summary status.
            ExitNote("give-up", "the piece could not be taken down: " + refusal);
            ResetExit();
            MarkBlocked(T("arch.block.shut_in"));
            status = Summary;
            moves = false;
            return true;
        }

        // Takes down one of the session's own pieces by hand: the hammer in hand,
        // stamina priced before anything, the piece removed with its effect, and the
        // piece set back to planned so it is built again later. False with the reason
        // when any of that refuses - nothing the session does not own is touched.
        private bool RemoveOwnPiece(int sessionIndex, ArchWorldPiece world, out string refusal)
        {
            // The checks run in order, and every refusal returns before anything in the world
            // changes.
            refusal = "";
            if (session == null || plan == null || sessionIndex < 0 || sessionIndex >= session.Pieces.Count
                || !(session.Pieces[sessionIndex].Done || BatchStands(sessionIndex))) { refusal = "not a done piece of the session"; return false; }
            ArchRole role = session.Pieces[sessionIndex].Role;
            if (!BuilderExit.IsRemovable(role)) { refusal = "a " + role + " is never taken down"; return false; }
            Vector3 at = new Vector3(world.X, world.Y, world.Z);
            // Both ward access and no-build locations are checked at the piece's own position.
            if (!PrivateArea.CheckAccess(at, 0f, false, false) || Location.IsInsideNoBuildLocation(at)) { refusal = "no right to build there"; return false; }
            int batchAt = Array.IndexOf(batchIndices, sessionIndex);
            nearby.Clear();
            // Every piece within 0.6 m is a candidate. The loop keeps only a piece whose view this
            // client owns, whose prefab name matches without "(Clone)", that sits within 0.1 m,
            // that the commander created, that carries a non-empty OperationKey value, and whose
            // uid is in the journal or is the batch part's object id.
            Piece.GetAllPiecesInRadius(at, 0.6f, nearby);
            Piece mine = null;
            string objectId = "";
            foreach (Piece piece in nearby)
            {
                ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                if (piece.name.Replace("(Clone)", "") != world.Prefab) continue;
                if (Vector3.Distance(piece.transform.position, at) > 0.1f) continue;
                if (piece.GetCreator() != body.Commander) continue;
                if (view.GetZDO().GetString(OperationKey, "").Length == 0) continue;
                string uid = view.GetZDO().m_uid.ToString();
                if (!journalIds.Contains(uid) && (batchAt < 0 || batchAt >= plan.Parts.Count || plan.Parts[batchAt].ObjectId != uid)) continue;
                // If two candidates pass, the method refuses rather than choose between them.
                if (mine != null) { refusal = "two pieces answer to it"; return false; }
                mine = piece;
                objectId = uid;
            }
            if (mine == null) { refusal = "no piece of the journal stands there"; return false; }
            // This bare part carries only the prefab, which is all that FindHammer and Prefab are
            // given here.
            BuildingPart part = new BuildingPart { Prefab = world.Prefab };
            ItemDrop.ItemData hammer = FindHammer(part);
            if (hammer == null) { refusal = "no usable hammer"; return false; }
            // Equips the hammer only when it is not already held, then checks again, since
            // equipping may not leave it in the right hand.
            if (!body.HoldsOwnRightHandItem(hammer)
                && !body.EquipItem(hammer, false)) { refusal = "the hammer is not in hand"; return false; }
            if (!body.HoldsOwnRightHandItem(hammer)) { refusal = "the hammer is not in hand"; return false; }
            // Stamina is priced as a raw cost, turned into a quote, and checked with a margin of
            // 5. It is spent only after the removal, further down.
            if (!NativeStaminaPricing.TryBuildRaw(body, hammer, out RawStaminaCost cost)
                || !body.TryStaminaQuote(cost, out StaminaQuote quote)
                || !body.HaveQuotedStamina(quote, 5f)) { refusal = "not enough stamina"; return false; }
            WearNTear wear = mine.GetComponent<WearNTear>();
            Piece prefab = Prefab(part);
            if (wear == null || prefab == null) { refusal = "the piece has no WearNTear"; return false; }
            // What the piece drops as it breaks, to pick up again at the spot.
            Dictionary<string, int> inventory = null;
            // If costing throws InvalidOperationException, the drop list is empty and there is
            // nothing to pick up afterwards.
            try { inventory = PieceCostsMulti(prefab, true); }
            catch (InvalidOperationException) { inventory = new Dictionary<string, int>(StringComparer.Ordinal); }
            // Position and rotation are read before Remove, while the piece still exists.
            Vector3 where = mine.transform.position;
            Quaternion rotation = mine.transform.rotation;
            EffectList effect = prefab.m_placeEffect;
            wear.Remove(false);
            effect.Create(where, rotation, null, 1f, -1, body.GetZDOID());
            ZSyncAnimation animation = body.GetComponent<ZSyncAnimation>();
            animation?.SetTrigger(hammer.m_shared.m_attack.m_attackAnimation);
            body.AddNoise(50f);
            body.TrySpendStaminaQuote(quote);

            // The piece goes back to planned so a later batch builds it again. Its uid leaves the
            // journal and the batch part's ids and hashes are cleared, so the removed object no
            // longer answers for it.
            session.Pieces[sessionIndex].State = BuildPieceState.Planned;
            journalIds.Remove(objectId);
            if (batchAt >= 0 && batchAt < plan.Parts.Count)
            {
                BuildingPart own = plan.Parts[batchAt];
                own.Status = BuildingPartStatus.Planned;
                own.ObjectId = "";
                own.BeforeInventoryHash = "";
                own.AfterInventoryHash = "";
            }
            // This count is passed to the watch in ExitHoldsCore and printed against the limit of
            // 2.
            exitRemovals++;
            exitPickupLeft.Clear();
            foreach (KeyValuePair<string, int> pair in inventory) exitPickupLeft[pair.Key] = pair.Value;
            exitPickupAt = where;
            // The pickup window opens for 8 s at the removed piece's position and is drained by
            // ExitPickupTick.
            exitPickupUntil = Time.time + 8f;
            plan.Record("took down my own piece " + sessionIndex + " " + world.Prefab + " to get out; it goes back when I am outside");
            Dirty();
            FlushSession();
            Flush();
            CompanionDiagnostics.Record(body, "structure-exit", "took down my own piece " + sessionIndex + " " + world.Prefab
                + " (" + exitRemovals + " of at most " + 2 + "); it is put back once I am outside");
            return true;
        }

        // The pickup: while the window is open, picks up the dropped items near the
        // spot that match what the taken-down piece gave back, until every counted
        // item is back or the window closes; then saves and logs what was left.
        private void ExitPickupTick()
        {
            // An empty pickup map means no window is open.
            if (exitPickupLeft.Count == 0) return;
            // The window stops when its time is up or every count has reached zero or below.
            bool stop = Time.time > exitPickupUntil || System.Linq.Enumerable.All(exitPickupLeft.Values, value => value <= 0);
            // While the inventory is locked, nothing is picked up, but the stop check below still
            // runs, so the window can close without a pickup.
            if (!stop && !body.InventoryMutationLocked)
            {
                // Searches a 4 m sphere around the spot, and trigger colliders are included.
                foreach (Collider collider in Physics.OverlapSphere(exitPickupAt, 4f, ExitItemMask, QueryTriggerInteraction.Collide))
                {
                    ItemDrop drop = collider != null ? collider.GetComponentInParent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null) continue;
                    string name = EconomyInventory.Prefab(drop.m_itemData);
                    // Falls back to the GameObject name without "(Clone)" when the inventory
                    // helper gives no prefab name.
                    if (name.Length == 0) name = drop.gameObject.name.Replace("(Clone)", "").Trim();
                    if (!exitPickupLeft.TryGetValue(name, out int left) || left <= 0) continue;
                    int stack = drop.m_itemData.m_stack;
                    if (body.Pickup(drop.gameObject, false, true))
                    {
                        // The whole stack is subtracted, so the count can go below zero. For
                        // example, 3 left and a stack of 5 leaves -2, which counts as done.
                        exitPickupLeft[name] = left - stack;
                    }
                }
            }
            if (stop || System.Linq.Enumerable.All(exitPickupLeft.Values, value => value <= 0))
            {
                // Only items with counts still above zero are listed as left on the ground.
                List<string> left = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(exitPickupLeft, pair => pair.Value > 0), pair => pair.Key + " " + pair.Value));
                exitPickupLeft.Clear();
                body.SaveState();
                CompanionDiagnostics.Record(body, "structure-exit", "pickup after the take-down "
                    + (left.Count == 0 ? "complete" : "left on the ground: " + string.Join(", ", left)));
            }
        }

        private float DeckHeight()
        {
            if (session == null) return float.NaN;
            // The deck height comes back relative to the origin, with BatchStands deciding which
            // batch pieces count. Adding OriginY makes it a world height; NaN means no deck.
            float relative = BuilderExit.DeckMetres(session, BatchStands);
            return float.IsNaN(relative) ? float.NaN : session.OriginY + relative;
        }

        /// <summary>
        /// The raw refusal text from DescribeRefusal, or the fallback line when describing failed.
        /// </summary>
        internal string StructureBlockDetail => refusalRaw;

        private void ResetSite()
        {
            // Clears the current refusal and the site watch, but keeps the session's journal and
            // footprint cache.
            siteWatch.Clear();
            siteWaitUntil = 0f;
            siteWaitText = "";
            refusedBy = null;
            refusedPenetration = 0f;
            refusalRaw = "";
            refusalWhy = "";
            refusalWho = "";
            refusalAt = -100f;
        }

        /// <summary>
        /// A new session also drops the journal ids and the cached footprint tiles.
        /// </summary>
        private void ResetSiteSession()
        {
            ResetSite();
            journalIds.Clear();
            footprintFor = "";
            footprintTiles = new List<StructureTile>();
        }

        // The commander is checked first, so she is never reported as a creature.
        private static string InWayReason(Collider obstacle)
        {
            if (obstacle.GetComponentInParent<Player>() != null) return PlayerInWayReason;
            // Anything without a Character in its parents gets the general obstacle reason text.
            return obstacle.GetComponentInParent<Character>() == null ? "Стройка пересекает персонажа, постройку или препятствие" : CreatureInWayReason;
        }

        // The text of what the refusal worked against: a character's own name before
        // the bare GameObject one, a piece's name, the object's name at the worst.
        // Nothing here may explode - this runs inside a diagnostic of its own.
        private static string ObstacleName(Collider collider)
        {
            try
            {
                string name = "";
                Character character = collider.GetComponentInParent<Character>();
                if (character != null) name = character.m_name ?? "";
                if (name.Length == 0)
                {
                    Piece piece = collider.GetComponentInParent<Piece>();
                    if (piece != null) name = piece.m_name ?? "";
                }
                // Localises only a name taken from a character or piece; a bare GameObject name is
                // returned as it is.
                if (name.Length > 0 && Localization.instance != null) return Localization.instance.Localize(name);
                return (collider.gameObject.name ?? "").Replace("(Clone)", "").Trim();
            }
            catch (Exception) { return "?"; }
        }

        private static string Metres(float value)
        {
            // One decimal with invariant culture, so log numbers always use a dot as the
            // separator.
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private void DescribeRefusal(BuildingPart part, string reason, int sessionIndex)
        {
            // The diagnostics must never be what ends the build: a refusal that could
            // not be described still answers with the classification, and the builder
            // goes on.
            try { DescribeRefusalCore(part, reason, sessionIndex); }
            catch (Exception) { refusalRaw = "piece " + sessionIndex.ToString(CultureInfo.InvariantCulture) + " " + part.Prefab + ": " + BuildingSiteReasons.Classify(reason) + " (details unavailable)"; refusalWhy = ""; refusalWho = ""; refusalAt = Time.time; }
        }

        private void DescribeRefusalCore(BuildingPart part, string reason, int sessionIndex)
        {
            // The diagnostics name WHERE and WHAT, not only that something refused.
            Vector3 at = Position(part);
            // The classification covers every reason, including the two in-the-way reasons handled
            // first below.
            BuildingSiteRejection rejection = BuildingSiteReasons.Classify(reason);
            // refusedBy and refusedPenetration are set outside this method by the site check. The
            // actor kind tests Player before Character, in the same order as InWayReason.
            Collider culprit = refusedBy;
            string actor = culprit != null ? ObstacleName(culprit) : "";
            string actorKind = culprit == null ? ""
                : culprit.GetComponentInParent<Player>() != null ? "commander"
                : culprit.GetComponentInParent<Character>() != null ? "creature"
                : culprit.GetComponentInParent<Piece>() != null ? "piece" : "object";
            string raw = "piece " + sessionIndex.ToString(CultureInfo.InvariantCulture) + " " + part.Prefab + " at ("
                + Metres(at.x) + ", " + Metres(at.y) + ", " + Metres(at.z) + "): ";
            refusalWho = "";
            string why;
            // A commander in the way gets a fixed message. A creature's name goes into refusalWho
            // for the block message. Every other reason is worded by its classification.
            if (reason == PlayerInWayReason)
            {
                raw += "the commander stands in the way";
                why = T("arch.block.in_way");
            }
            else if (reason == CreatureInWayReason)
            {
                raw += "a creature stands in the way";
                string who = actor.Length > 0 ? actor : "?";
                refusalWho = who;
                why = who;
            }
            else
            {
                raw += rejection.ToString();
                switch (rejection)
                {
                    case BuildingSiteRejection.Obstacle:
                        // An obstacle with a known actor is named, except when the reason is the
                        // fixed dense-site text; that, or an unknown actor, gets the dense
                        // message.
                        why = actor.Length > 0 && reason != "Слишком плотный участок для ограниченной проверки"
                            ? F("arch.site.obstacle", new object[] { actor }) : T("arch.site.dense");
                        break;
                    case BuildingSiteRejection.Occupied:
                        why = F("arch.site.occupied", new object[] { actor.Length > 0 ? actor : "?" });
                        break;
                    case BuildingSiteRejection.Water:
                        why = T("arch.site.water");
                        break;
                    case BuildingSiteRejection.Forbidden:
                        why = T("arch.site.forbidden");
                        break;
                    case BuildingSiteRejection.Structure:
                        why = T("arch.site.structure");
                        break;
                    case BuildingSiteRejection.WrongBiome:
                        why = T("arch.site.biome");
                        break;
                    default:
                        why = "";
                        break;
                }
                // The Dense suffix tells the dense-site case apart in the raw log line, since it
                // shares the Obstacle classification.
                if (reason == "Слишком плотный участок для ограниченной проверки") raw += " (Dense)";
            }
            if (culprit != null)
            {
                // The layer the actor stands in, its type, and where exactly it sits
                // against the point the piece asked about.
                float offset = Vector3.Distance(culprit.bounds.center, at);
                raw += "; " + actorKind + " " + actor + " (layer " + LayerMask.LayerToName(culprit.gameObject.layer)
                    + ", " + culprit.GetType().Name + ") " + Metres(offset) + " m from the point, penetration "
                    + Metres(refusedPenetration) + " m";
            }
            // What the rule looked at where the refusal carries no actor: the place
            // itself answers for the refusal, and the diagnostic says so.
            try
            {
                // This inner try swallows failures, so the raw text built so far is still stored
                // and logged.
                if (rejection == BuildingSiteRejection.Forbidden)
                {
                    raw += "; interior=" + Character.InInterior(at)
                        + " noBuild=" + Location.IsInsideNoBuildLocation(at)
                        + " wardDenies=" + (!PrivateArea.CheckAccess(at, 0f, false, false));
                }
                else if (rejection == BuildingSiteRejection.Water)
                {
                    float ground;
                    bool found = Ground(at, out ground);
                    raw += "; ground=" + (found ? Metres(ground) : "none") + " liquid=" + Metres(Floating.GetLiquidLevel(at, 0f, LiquidType.All))
                        + " lava=" + ZoneSystem.instance.IsLava(at, false);
                }
                else if (rejection == BuildingSiteRejection.Structure && structureAdvice.Length > 0)
                {
                    // Structure advice is cut to 160 characters to keep the log line short.
                    raw += "; " + (structureAdvice.Length > 160 ? structureAdvice.Substring(0, 160) : structureAdvice);
                }
            }
            catch (Exception) { }
            // These fields feed HandleSiteRefusal's wait and block messages and
            // StructureBlockDetail.
            refusalRaw = raw;
            refusalWhy = why;
            refusalAt = Time.time;
            CompanionDiagnostics.Record(body, "structure-refusal", raw);
        }

        // A site refusal or a creature in the way: the site watch decides whether to
        // cut the batch before the refused piece, wait and try again, or block the
        // structure. False when the refusal is neither a creature nor a site problem
        // (or only the station), and the ordinary verdict is the verdict.
        private bool HandleSiteRefusal(int at, BuildingPart part, string reason, IList<int> indices)
        {
            if (session == null) return false;
            // Maps the batch position to a session index. An out-of-range position is passed
            // through as it is, for logging.
            int sessionIndex = at >= 0 && at < indices.Count ? indices[at] : at;
            DescribeRefusal(part, reason, sessionIndex);
            bool creature = reason == CreatureInWayReason;
            BuildingSiteRejection rejection = BuildingSiteReasons.Classify(reason);
            // Station refusals are left out, so they go to the ordinary verdict.
            bool site = BuildingSiteReasons.IsSiteProblem(rejection) && rejection != BuildingSiteRejection.Station;
            if (!creature && !site) return false;
            bool structural = rejection == BuildingSiteRejection.Structure;
            // A structural refusal of the batch's first piece blocks at once.
            bool early = structural && at == 0;
            double wait = 0d;
            StructureSiteAction action = early ? StructureSiteAction.Block
                : siteWatch.Decide(session.Id, sessionIndex, at, creature, Time.time, out wait);
            if (action == StructureSiteAction.Cut)
            {
                CompanionDiagnostics.Record(body, "structure-site", "batch cut at " + at + " of " + indices.Count
                    + " before the refused piece " + sessionIndex);
                // Cut drops the plan and starts a new batch with only the pieces before the
                // refused one. For indices [4, 7, 9] and a refusal at position 2, the next batch
                // is [4, 7].
                plan = null;
                batchIndices = new int[0];
                StartNextBatch(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(indices, at)));
                return true;
            }
            if (action == StructureSiteAction.Wait)
            {
                // Wait drops the plan and sets a deadline from the watch's wait. The status text
                // reuses the reason DescribeRefusal stored in refusalWhy.
                plan = null;
                batchIndices = new int[0];
                siteWaitUntil = Time.time + (float)wait;
                siteWaitText = F("arch.status.site_wait", new object[] { refusalWhy });
                return true;
            }
            // Block clears the watch. The message is chosen in order: creature, then structural,
            // then a site message that uses refusalWhy when it is not empty.
            plan = null;
            siteWatch.Clear();
            if (creature)
            {
                BlockStructure(F("arch.block.creature", new object[] { refusalWho.Length > 0 ? refusalWho : "?" }),
                    BuildStructureBlock.Interrupted);
            }
            else if (structural)
            {
                BlockStructure(F("arch.block.unstable", new object[] { ItemName(part.Prefab) }),
                    BuildStructureBlock.NoStableDesign);
            }
            else
            {
                BlockStructure(refusalWhy.Length > 0 ? F("arch.block.site_why", new object[] { refusalWhy }) : T("arch.block.site"),
                    BuildStructureBlock.SiteChanged);
            }
            return true;
        }
    }
}
